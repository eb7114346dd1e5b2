/*
 * Declares, for COM interop, the IDispatch event interface through which Excel raises its
 * application events. Because the interface is dispatch-only, Excel reaches each handler by its
 * DispId rather than by its name or position. A changed DispId therefore leaves its handler
 * uncalled, while reordering the members has no effect. Each handler receives Excel's objects as
 * untyped object arguments.
 */
using System.Runtime.InteropServices;

namespace ExcelDefinitions
{
    /// <summary>
    /// Excel's application events dispatch interface (AppEvents). Excel calls an advised sink
    /// through IDispatch with these DispIds; Excel_AppEvents implements it.
    /// </summary>
    [ComImport]
    [Guid("00024413-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IExcel_AppEvents
    {
        [DispId(0x61d)] void NewWorkbook(object Wb);
        [DispId(0x616)] void SheetSelectionChange(object Sh, object Target);
        /// <summary>
        /// Excel reads Cancel back after the handler returns, and setting it to true suppresses
        /// Excel's own handling of the double-click.
        /// </summary>
        [DispId(0x617)] void SheetBeforeDoubleClick(object Sh, object Target, ref bool Cancel);
        [DispId(0x618)] void SheetBeforeRightClick(object Sh, object Target, ref bool Cancel);
        [DispId(0x619)] void SheetActivate(object Sh);
        [DispId(0x61a)] void SheetDeactivate(object Sh);
        [DispId(0x61b)] void SheetCalculate(object Sh);
        /// <summary>
        /// Target is the range of changed cells, which can span many cells at once.
        /// </summary>
        [DispId(0x61c)] void SheetChange(object Sh, object Target);
        [DispId(0x61f)] void WorkbookOpen(object Wb);
        [DispId(0x620)] void WorkbookActivate(object Wb);
        [DispId(0x621)] void WorkbookDeactivate(object Wb);
        [DispId(0x622)] void WorkbookBeforeClose(object Wb, ref bool Cancel);
        /// <summary>
        /// SaveAsUI is true when Excel is about to show its Save As dialog.
        /// </summary>
        [DispId(0x623)] void WorkbookBeforeSave(object Wb, bool SaveAsUI, ref bool Cancel);
        [DispId(0x624)] void WorkbookBeforePrint(object Wb, ref bool Cancel);
        [DispId(0x625)] void WorkbookNewSheet(object Wb, object Sh);
        [DispId(0x626)] void WorkbookAddinInstall(object Wb);
        [DispId(0x627)] void WorkbookAddinUninstall(object Wb);
        /// <summary>
        /// Window events pass both the workbook and the window within it.
        /// </summary>
        [DispId(0x612)] void WindowResize(object Wb, object Wn);
        [DispId(0x614)] void WindowActivate(object Wb, object Wn);
        [DispId(0x615)] void WindowDeactivate(object Wb, object Wn);
        [DispId(0x73e)] void SheetFollowHyperlink(object Sh, object Target);
        [DispId(0x86d)] void SheetPivotTableUpdate(object Sh, object Target);
        [DispId(0x870)] void WorkbookPivotTableCloseConnection(object Wb, object Target);
        [DispId(0x871)] void WorkbookPivotTableOpenConnection(object Wb, object Target);
        [DispId(0x8f1)] void WorkbookSync(object Wb, object SyncEventType);
        /// <summary>
        /// Url names the data source, and IsRefresh is true when an existing map is being refreshed
        /// rather than first imported.
        /// </summary>
        [DispId(0x8f2)] void WorkbookBeforeXmlImport(object Wb, object Map, string Url, bool IsRefresh, ref bool Cancel);
        [DispId(0x8f3)] void WorkbookAfterXmlImport(object Wb, object Map, bool IsRefresh, object Result);
        [DispId(0x8f4)] void WorkbookBeforeXmlExport(object Wb, object Map, string Url, ref bool Cancel);
        [DispId(0x8f5)] void WorkbookAfterXmlExport(object Wb, object Map, string Url, object Result);
        [DispId(0xa33)] void WorkbookRowsetComplete(object Wb, string Description, string Sheet, bool Success);
        /// <summary>
        /// Unlike SheetCalculate, this takes no arguments and is raised once calculation as a whole
        /// has finished.
        /// </summary>
        [DispId(0xa34)] void AfterCalculate();
        [DispId(0xb4f)] void SheetPivotTableAfterValueChange(object Sh, object TargetPivotTable, object TargetRange);
        /// <summary>
        /// ValueChangeStart and ValueChangeEnd bound the pending value changes of the pivot table
        /// that the event concerns.
        /// </summary>
        [DispId(0xb50)] void SheetPivotTableBeforeAllocateChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd, ref bool Cancel);
        [DispId(0xb51)] void SheetPivotTableBeforeCommitChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd, ref bool Cancel);
        [DispId(0xb52)] void SheetPivotTableBeforeDiscardChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd);
        [DispId(0xb57)] void ProtectedViewWindowOpen(object Pvw);
        [DispId(0xb59)] void ProtectedViewWindowBeforeEdit(object Pvw, ref bool Cancel);
        [DispId(0xb5a)] void ProtectedViewWindowBeforeClose(object Pvw, object Reason, ref bool Cancel);
        [DispId(0xb5c)] void ProtectedViewWindowResize(object Pvw);
        [DispId(0xb5d)] void ProtectedViewWindowActivate(object Pvw);
        [DispId(0xb5e)] void ProtectedViewWindowDeactivate(object Pvw);
        /// <summary>
        /// Success is false when the save did not complete.
        /// </summary>
        [DispId(0xb5f)] void WorkbookAfterSave(object Wb, bool Success);
        [DispId(0xb60)] void WorkbookNewChart(object Wb, object Ch);
    }
}
