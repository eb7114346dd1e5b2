/*
 * Connects a COM event source to .NET code. Advise takes the application object, looks up one
 * outgoing interface on it by GUID, and registers a new Excel_AppEvents instance as the sink for
 * that interface. It keeps the connection point and cookie so that Unadvise can end the connection
 * later. While connected, the source calls the IExcel_AppEvents methods on that instance. Each
 * method forwards its arguments to the matching public delegate field when one is assigned and
 * otherwise returns without effect. For methods with a ref Cancel parameter, whatever the handlers
 * leave in Cancel is handed back to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;

// This Excel_AppEvents class generated on 2012-06-29 13:52:09 using COM_Event_Handler_Generator_V1_0

namespace ExcelDefinitions
{
    /// <summary>
    /// ClassInterfaceType.None stops COM interop from generating a class interface, so COM callers
    /// reach this object only through the interfaces it implements, here IExcel_AppEvents.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Excel_AppEvents : IExcel_AppEvents
    {
        #region Handler delagate types
        /// <summary>
        /// Handler delegate types; each one is shared by every event field below whose handler
        /// takes the same parameter list, for example onNewWorkbook and onSheetActivate both take a
        /// single object.
        /// </summary>
        public delegate void d();
        public delegate void d_o(object o);
        public delegate void d_o_b(object o, bool b);
        public delegate void d_o_o(object o1, object o2);
        public delegate void d_o_o_b_o(object o1, object o2, bool b, object o3);
        public delegate void d_o_o_i_i(object o1, object o2, int i1, int i2);
        public delegate void d_o_o_i_i_rb(object o1, object o2, int i1, int i2, ref bool b2);
        public delegate void d_o_o_o(object o1, object o2, object o3);
        public delegate void d_o_o_rb(object o1, object o2, ref bool b);
        public delegate void d_o_o_s_b_rb(object o1, object o2, string s, bool b1, ref bool b2);
        public delegate void d_o_o_s_o(object o1, object o2, string s, object o3);
        public delegate void d_o_o_s_rb(object o1, object o2, string s, ref bool b);
        public delegate void d_o_rb(object o, ref bool b);
        public delegate void d_o_s_s_b(object o, string s1, string s2, bool b);
        #endregion

        #region Advise/Unadvise infrastructure
        /// <summary>
        /// Token handed back by IConnectionPoint.Advise; the same value must be given to
        /// IConnectionPoint.Unadvise to remove this sink.
        /// </summary>
        private int m_cookie;
        /// <summary>
        /// Connection point found in Advise; it stays null on an instance not produced by Advise,
        /// so Unadvise works only on handlers returned from Advise.
        /// </summary>
        private IConnectionPoint m_connectionPoint;

        /// <summary>
        /// Late-bound property read through Type.InvokeMember with the default binder; for a COM
        /// object the call is dispatched by name at run time, and args carries any property indexes
        /// or is null for none.
        /// </summary>
        static private object getProperty(object target, string name, object[] args)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.GetProperty,
                       null,
                       target,
                       args);
        }

        /// <summary>
        /// Late-bound property write; the value being assigned travels inside args, as its last
        /// element after any indexes.
        /// </summary>
        static private object setProperty(object target, string name, object[] args)
        {
            // seemed that setting properties wanted the value as an arg in the array.
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.SetProperty,
                       null,
                       target,
                       args);
        }

        /// <summary>
        /// Late-bound method call by name with args as the positional arguments; the method's
        /// return value, or null, is passed back.
        /// </summary>
        static private object invokeMethod(object target, string name, object[] args)
        {
            return target.GetType().InvokeMember(
                       name,
                       BindingFlags.InvokeMethod,
                       null,
                       target,
                       args);
        }

        /// <summary>
        /// Expects an object that implements IConnectionPointContainer. Returns a connected
        /// handler, or null when the object is not a container. Exceptions from FindConnectionPoint
        /// or Advise are not caught, so no handler is returned when either call fails.
        /// </summary>
        static public Excel_AppEvents Advise(object XlApplication)
        {
            // The as-cast yields null instead of throwing when the object does not support
            // connection points, which the next check turns into a null return.
            IConnectionPointContainer cpContainer = XlApplication as IConnectionPointContainer;

            if (cpContainer == null)
            {
                Console.WriteLine("Didn't find connectionpoint");
                return null;
            }

            // A fresh handler is made per call, so calling Advise twice creates two independent
            // sinks and each must be unadvised separately.
            Excel_AppEvents handler = new Excel_AppEvents();
            // Interface identifier of the outgoing interface to subscribe to; it must match the
            // interface this class implements for the incoming calls to bind.
            Guid AppEvents = new Guid("00024413-0000-0000-C000-000000000046");

            // The connection point is stored straight into the new handler so that Unadvise can
            // later use it.
            cpContainer.FindConnectionPoint(ref AppEvents, out handler.m_connectionPoint);
            // Registering the handler as the sink starts delivery; calls can arrive from now on,
            // and any that come before a delegate field is assigned are dropped by the null
            // checks.
            handler.m_connectionPoint.Advise(handler, out handler.m_cookie);			

            return handler;
         }

        /// <summary>
        /// Detaches this sink using the stored cookie; after this no further calls reach the
        /// delegate fields through this connection.
        /// </summary>
        public void Unadvise()
        {
            m_connectionPoint.Unadvise(m_cookie);
        }
        #endregion

        // interface methods and events that will be implemented 

        #region IExcel_AppEvents
        public void NewWorkbook(object Wb)
        {
            // Each forwarding method follows this pattern: with no handler assigned the call
            // returns without effect, and with several handlers combined into the field all of
            // them run in order.
            if( onNewWorkbook != null )
            {
                onNewWorkbook(Wb);
            }
        }

        public void SheetSelectionChange(object Sh, object Target)
        {
            if( onSheetSelectionChange != null )
            {
                onSheetSelectionChange(Sh, Target);
            }
        }

        public void SheetBeforeDoubleClick(object Sh, object Target, ref bool Cancel)
        {
            if( onSheetBeforeDoubleClick != null )
            {
                // Cancel is passed by ref, so a handler that sets it to true changes the value the
                // event source sees after this method returns.
                onSheetBeforeDoubleClick(Sh, Target, ref Cancel);
            }
        }

        public void SheetBeforeRightClick(object Sh, object Target, ref bool Cancel)
        {
            if( onSheetBeforeRightClick != null )
            {
                onSheetBeforeRightClick(Sh, Target, ref Cancel);
            }
        }

        public void SheetActivate(object Sh)
        {
            if( onSheetActivate != null )
            {
                onSheetActivate(Sh);
            }
        }

        public void SheetDeactivate(object Sh)
        {
            if( onSheetDeactivate != null )
            {
                onSheetDeactivate(Sh);
            }
        }

        public void SheetCalculate(object Sh)
        {
            if( onSheetCalculate != null )
            {
                onSheetCalculate(Sh);
            }
        }

        public void SheetChange(object Sh, object Target)
        {
            if( onSheetChange != null )
            {
                onSheetChange(Sh, Target);
            }
        }

        public void WorkbookOpen(object Wb)
        {
            if( onWorkbookOpen != null )
            {
                onWorkbookOpen(Wb);
            }
        }

        public void WorkbookActivate(object Wb)
        {
            if( onWorkbookActivate != null )
            {
                onWorkbookActivate(Wb);
            }
        }

        public void WorkbookDeactivate(object Wb)
        {
            if( onWorkbookDeactivate != null )
            {
                onWorkbookDeactivate(Wb);
            }
        }

        public void WorkbookBeforeClose(object Wb, ref bool Cancel)
        {
            if( onWorkbookBeforeClose != null )
            {
                // With several handlers in the field, each one sees Cancel as left by the previous
                // one, and the last value written is what goes back to the caller.
                onWorkbookBeforeClose(Wb, ref Cancel);
            }
        }

        public void WorkbookBeforeSave(object Wb, bool SaveAsUI, ref bool Cancel)
        {
            if( onWorkbookBeforeSave != null )
            {
                // onWorkbookBeforeSave has the two-object-plus-ref-bool shape, so SaveAsUI reaches
                // handlers as a boxed bool that they must unbox, e.g. (bool)o2.
                onWorkbookBeforeSave(Wb, (object)SaveAsUI, ref Cancel);
            }
        }

        public void WorkbookBeforePrint(object Wb, ref bool Cancel)
        {
            if( onWorkbookBeforePrint != null )
            {
                onWorkbookBeforePrint(Wb, ref Cancel);
            }
        }

        public void WorkbookNewSheet(object Wb, object Sh)
        {
            if( onWorkbookNewSheet != null )
            {
                onWorkbookNewSheet(Wb, Sh);
            }
        }

        public void WorkbookAddinInstall(object Wb)
        {
            if( onWorkbookAddinInstall != null )
            {
                onWorkbookAddinInstall(Wb);
            }
        }

        public void WorkbookAddinUninstall(object Wb)
        {
            if( onWorkbookAddinUninstall != null )
            {
                onWorkbookAddinUninstall(Wb);
            }
        }

        public void WindowResize(object Wb, object Wn)
        {
            if( onWindowResize != null )
            {
                onWindowResize(Wb, Wn);
            }
        }

        public void WindowActivate(object Wb, object Wn)
        {
            if( onWindowActivate != null )
            {
                onWindowActivate(Wb, Wn);
            }
        }

        public void WindowDeactivate(object Wb, object Wn)
        {
            if( onWindowDeactivate != null )
            {
                onWindowDeactivate(Wb, Wn);
            }
        }

        public void SheetFollowHyperlink(object Sh, object Target)
        {
            if( onSheetFollowHyperlink != null )
            {
                onSheetFollowHyperlink(Sh, Target);
            }
        }

        public void SheetPivotTableUpdate(object Sh, object Target)
        {
            if( onSheetPivotTableUpdate != null )
            {
                onSheetPivotTableUpdate(Sh, Target);
            }
        }

        public void WorkbookPivotTableCloseConnection(object Wb, object Target)
        {
            if( onWorkbookPivotTableCloseConnection != null )
            {
                onWorkbookPivotTableCloseConnection(Wb, Target);
            }
        }

        public void WorkbookPivotTableOpenConnection(object Wb, object Target)
        {
            if( onWorkbookPivotTableOpenConnection != null )
            {
                onWorkbookPivotTableOpenConnection(Wb, Target);
            }
        }

        public void WorkbookSync(object Wb, object SyncEventType)
        {
            if( onWorkbookSync != null )
            {
                onWorkbookSync(Wb, SyncEventType);
            }
        }

        public void WorkbookBeforeXmlImport(object Wb, object Map, string Url, bool IsRefresh, ref bool Cancel)
        {
            if( onWorkbookBeforeXmlImport != null )
            {
                // Url and IsRefresh are passed through unchanged; only Cancel can flow back to the
                // caller.
                onWorkbookBeforeXmlImport(Wb, Map, Url, IsRefresh, ref Cancel);
            }
        }

        public void WorkbookAfterXmlImport(object Wb, object Map, bool IsRefresh, object Result)
        {
            if( onWorkbookAfterXmlImport != null )
            {
                onWorkbookAfterXmlImport(Wb, Map, IsRefresh, Result);
            }
        }

        public void WorkbookBeforeXmlExport(object Wb, object Map, string Url, ref bool Cancel)
        {
            if( onWorkbookBeforeXmlExport != null )
            {
                onWorkbookBeforeXmlExport(Wb, Map, Url, ref Cancel);
            }
        }

        public void WorkbookAfterXmlExport(object Wb, object Map, string Url, object Result)
        {
            if( onWorkbookAfterXmlExport != null )
            {
                onWorkbookAfterXmlExport(Wb, Map, Url, Result);
            }
        }

        public void WorkbookRowsetComplete(object Wb, string Description, string Sheet, bool Success)
        {
            if( onWorkbookRowsetComplete != null )
            {
                onWorkbookRowsetComplete(Wb, Description, Sheet, Success);
            }
        }

        public void AfterCalculate()
        {
            if( onAfterCalculate != null )
            {
                onAfterCalculate();
            }
        }

        public void SheetPivotTableAfterValueChange(object Sh, object TargetPivotTable, object TargetRange)
        {
            if( onSheetPivotTableAfterValueChange != null )
            {
                onSheetPivotTableAfterValueChange(Sh, TargetPivotTable, TargetRange);
            }
        }

        public void SheetPivotTableBeforeAllocateChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd, ref bool Cancel)
        {
            if( onSheetPivotTableBeforeAllocateChanges != null )
            {
                // ValueChangeStart and ValueChangeEnd pass through as ints, and Cancel flows back
                // by ref as in the other Before methods.
                onSheetPivotTableBeforeAllocateChanges(Sh, TargetPivotTable, (int)ValueChangeStart, (int)ValueChangeEnd, ref Cancel);
            }
        }

        public void SheetPivotTableBeforeCommitChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd, ref bool Cancel)
        {
            if( onSheetPivotTableBeforeCommitChanges != null )
            {
                onSheetPivotTableBeforeCommitChanges(Sh, TargetPivotTable, (int)ValueChangeStart, (int)ValueChangeEnd, ref Cancel);
            }
        }

        public void SheetPivotTableBeforeDiscardChanges(object Sh, object TargetPivotTable, int ValueChangeStart, int ValueChangeEnd)
        {
            if( onSheetPivotTableBeforeDiscardChanges != null )
            {
                onSheetPivotTableBeforeDiscardChanges(Sh, TargetPivotTable, (int)ValueChangeStart, (int)ValueChangeEnd);
            }
        }

        public void ProtectedViewWindowOpen(object Pvw)
        {
            if( onProtectedViewWindowOpen != null )
            {
                onProtectedViewWindowOpen(Pvw);
            }
        }

        public void ProtectedViewWindowBeforeEdit(object Pvw, ref bool Cancel)
        {
            if( onProtectedViewWindowBeforeEdit != null )
            {
                onProtectedViewWindowBeforeEdit(Pvw, ref Cancel);
            }
        }

        public void ProtectedViewWindowBeforeClose(object Pvw, object Reason, ref bool Cancel)
        {
            if( onProtectedViewWindowBeforeClose != null )
            {
                onProtectedViewWindowBeforeClose(Pvw, Reason, ref Cancel);
            }
        }

        public void ProtectedViewWindowResize(object Pvw)
        {
            if( onProtectedViewWindowResize != null )
            {
                onProtectedViewWindowResize(Pvw);
            }
        }

        public void ProtectedViewWindowActivate(object Pvw)
        {
            if( onProtectedViewWindowActivate != null )
            {
                onProtectedViewWindowActivate(Pvw);
            }
        }

        public void ProtectedViewWindowDeactivate(object Pvw)
        {
            if( onProtectedViewWindowDeactivate != null )
            {
                onProtectedViewWindowDeactivate(Pvw);
            }
        }

        public void WorkbookAfterSave(object Wb, bool Success)
        {
            if( onWorkbookAfterSave != null )
            {
                onWorkbookAfterSave(Wb, Success);
            }
        }

        public void WorkbookNewChart(object Wb, object Ch)
        {
            if( onWorkbookNewChart != null )
            {
                onWorkbookNewChart(Wb, Ch);
            }
        }
        #endregion

        #region Event members
        /// <summary>
        /// Public delegate fields, not events: assigning with = replaces any handler already
        /// attached, += adds one, and outside code can also read, clear or invoke them directly.
        /// </summary>
        public d_o onNewWorkbook;
        public d_o_o onSheetSelectionChange;
        public d_o_o_rb onSheetBeforeDoubleClick;
        public d_o_o_rb onSheetBeforeRightClick;
        public d_o onSheetActivate;
        public d_o onSheetDeactivate;
        public d_o onSheetCalculate;
        public d_o_o onSheetChange;
        public d_o onWorkbookOpen;
        public d_o onWorkbookActivate;
        public d_o onWorkbookDeactivate;
        public d_o_rb onWorkbookBeforeClose;
        public d_o_o_rb onWorkbookBeforeSave;
        public d_o_rb onWorkbookBeforePrint;
        public d_o_o onWorkbookNewSheet;
        public d_o onWorkbookAddinInstall;
        public d_o onWorkbookAddinUninstall;
        public d_o_o onWindowResize;
        public d_o_o onWindowActivate;
        public d_o_o onWindowDeactivate;
        public d_o_o onSheetFollowHyperlink;
        public d_o_o onSheetPivotTableUpdate;
        public d_o_o onWorkbookPivotTableCloseConnection;
        public d_o_o onWorkbookPivotTableOpenConnection;
        public d_o_o onWorkbookSync;
        public d_o_o_s_b_rb onWorkbookBeforeXmlImport;
        public d_o_o_b_o onWorkbookAfterXmlImport;
        public d_o_o_s_rb onWorkbookBeforeXmlExport;
        public d_o_o_s_o onWorkbookAfterXmlExport;
        public d_o_s_s_b onWorkbookRowsetComplete;
        public d onAfterCalculate;
        public d_o_o_o onSheetPivotTableAfterValueChange;
        public d_o_o_i_i_rb onSheetPivotTableBeforeAllocateChanges;
        public d_o_o_i_i_rb onSheetPivotTableBeforeCommitChanges;
        public d_o_o_i_i onSheetPivotTableBeforeDiscardChanges;
        public d_o onProtectedViewWindowOpen;
        public d_o_rb onProtectedViewWindowBeforeEdit;
        public d_o_o_rb onProtectedViewWindowBeforeClose;
        public d_o onProtectedViewWindowResize;
        public d_o onProtectedViewWindowActivate;
        public d_o onProtectedViewWindowDeactivate;
        public d_o_b onWorkbookAfterSave;
        public d_o_o onWorkbookNewChart;
        #endregion

    }
}
