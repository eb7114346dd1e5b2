/*
 * Declares a COM interface, identified by its fixed GUID, whose six functions each take one
 * untyped object and return one.
 */
using System;
using System.Runtime.InteropServices;

namespace MExcel
{
    [Guid("DEFD9F3D-E43A-4EAD-BEB8-B9458F8414D9")]
    public interface IMExcelFunctions
    {
        object tonesInTuneVersion(object o);
        object keyToPitch(object o);
        object keyName(object o);
        object keyNumber(object o);
        object fromCent(object o);
        object toCent(object o);
    }
}
