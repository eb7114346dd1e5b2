/*
 * Builds argument arrays and performs late-bound property reads, property writes and method calls
 * by name through Type.InvokeMember. The args overloads fill one static array per argument count
 * and return that same array every time. A result is meant to go straight into getProperty,
 * setProperty or invokeMethod before another call with the same count overwrites it.
 */
using System.Reflection;

namespace ExcelDefinitions
{
    public class LbHelper
    {
        /// <summary>
        /// One shared buffer per supported argument count; they belong to the class rather than to
        /// any caller, so contents persist between calls.
        /// </summary>
        static private object[] args1 = new object[1];
        static private object[] args2 = new object[2];
        static private object[] args3 = new object[3];
        static private object[] args4 = new object[4];
        static private object[] args11 = new object[11];
        static private object[] args12 = new object[12];
        static private object[] args15 = new object[15];

        /// <summary>
        /// Returns the shared one-element array, not a copy; a second args(x) call overwrites
        /// element 0, so an earlier result must be used first, and callers on different threads
        /// share the same buffer.
        /// </summary>
        static public object[] args(object arg1)
        {
            args1[0] = arg1;
            return args1;
        }

        static public object[] args(object arg1, object arg2)
        {
            args2[0] = arg1;
            args2[1] = arg2;
            return args2;
        }

        static public object[] args(object arg1, object arg2, object arg3)
        {
            args3[0] = arg1;
            args3[1] = arg2;
            args3[2] = arg3;
            return args3;
        }

        static public object[] args(object arg1, object arg2, object arg3, object arg4)
        {
            args4[0] = arg1;
            args4[1] = arg2;
            args4[2] = arg3;
            args4[3] = arg4;
            return args4;
        }

        /// <summary>
        /// Fills the eleven-element buffer; this overload is private, so only code inside this
        /// class can build eleven-argument arrays.
        /// </summary>
        static private object[] args(
            object arg1,
            object arg2,
            object arg3,
            object arg4,
            object arg5,
            object arg6,
            object arg7,
            object arg8,
            object arg9,
            object arg10,
            object arg11)
        {
            args11[0] = arg1;
            args11[1] = arg2;
            args11[2] = arg3;
            args11[3] = arg4;
            args11[4] = arg5;
            args11[5] = arg6;
            args11[6] = arg7;
            args11[7] = arg8;
            args11[8] = arg9;
            args11[9] = arg10;
            args11[10] = arg11;
            return args11;
        }

        static public object[] args(
            object arg1,
            object arg2,
            object arg3,
            object arg4,
            object arg5,
            object arg6,
            object arg7,
            object arg8,
            object arg9,
            object arg10,
            object arg11,
            object arg12)
        {
            args12[0] = arg1;
            args12[1] = arg2;
            args12[2] = arg3;
            args12[3] = arg4;
            args12[4] = arg5;
            args12[5] = arg6;
            args12[6] = arg7;
            args12[7] = arg8;
            args12[8] = arg9;
            args12[9] = arg10;
            args12[10] = arg11;
            args12[11] = arg12;
            return args12;
        }

        static public object[] args(
            object arg1,
            object arg2,
            object arg3,
            object arg4,
            object arg5,
            object arg6,
            object arg7,
            object arg8,
            object arg9,
            object arg10,
            object arg11,
            object arg12,
            object arg13,
            object arg14,
            object arg15)
        {
            args15[0] = arg1;
            args15[1] = arg2;
            args15[2] = arg3;
            args15[3] = arg4;
            args15[4] = arg5;
            args15[5] = arg6;
            args15[6] = arg7;
            args15[7] = arg8;
            args15[8] = arg9;
            args15[9] = arg10;
            args15[10] = arg11;
            args15[11] = arg12;
            args15[12] = arg13;
            args15[13] = arg14;
            args15[14] = arg15;
            return args15;
        }

        /// <summary>
        /// Reads a property that takes no indexes by passing null as the argument list to
        /// InvokeMember.
        /// </summary>
        static public object getProperty(object target, string name)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.GetProperty,
                       null,
                       target,
                       null);
        }
        
        /// <summary>
        /// Indexed property read; args supplies the index values in order, e.g. getProperty(target,
        /// name, args(1)) passes a single index of 1.
        /// </summary>
        static public object getProperty(object target, string name, object[] args)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.GetProperty,
                       null,
                       target,
                       args);
        }

        /// <summary>
        /// args holds any indexes followed by the value to assign, e.g. args(value) for a plain
        /// property.
        /// </summary>
        static public object setProperty(object target, string name, object[] args)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.SetProperty,
                       null,
                       target,
                       args);
        }

        /// <summary>
        /// Calls a method by name and returns its result; built with args(...), the array is read
        /// during this call, so it can be reused once the call returns.
        /// </summary>
        static public object invokeMethod(object target, string name, object[] args)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.InvokeMethod,
                       null,
                       target,
                       args);
        }
    }
}
