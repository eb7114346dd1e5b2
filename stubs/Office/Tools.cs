// Stand-in for the Visual Studio Tools for Office runtime (VSTO), part of the Excel stand-in
// (see Excel.cs): the members that the add-in's designer code names. Excel loads a VSTO add-in
// through this runtime on Windows; here nothing loads it, so these are declarations only.
using System;
using System.ComponentModel;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { }
    }
}

namespace Microsoft.Office.Tools
{
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }

    public class SmartTagCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }

    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object container, string primaryCookie, string identifier, object containerComponent);
        SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object container, string primaryCookie, string identifier, object containerComponent);
    }

    /// <summary>
    /// The base of an add-in: the runtime calls Initialize, FinishInitialization and
    /// InitializeDataBindings, then raises Startup; Shutdown when Excel closes.
    /// </summary>
    public class AddInBase : ISupportInitialize
    {
        public AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier) { }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected object DataHost { get { return null; } }

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        protected virtual void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() { return null; }
        protected T GetHostItem<T>(Type type, string cookie) { return default(T); }
        public void BeginInit() { }
        public void EndInit() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public interface ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }
}
