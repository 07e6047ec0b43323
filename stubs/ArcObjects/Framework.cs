// Stand-in for the host's ESRI.ArcGIS.Framework namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.CatalogUI;

namespace ESRI.ArcGIS.Framework
{
    public interface IDocument
    {
        ICommandBars CommandBars { get; }
    }

    public interface ICommandBars
    {
        ICommandItem Find(object identifier, bool noRecurse, bool noCreate);
    }

    public interface IApplication
    {
        IDocument Document { get; }
        IExtension FindExtensionByCLSID(UID extensionCLSID);
        IStatusBar StatusBar { get; }
        int hWnd { get; }
        void LockCustomization(string Password, ICustomizationFilter custFilter);
        void UnlockCustomization(string Password);
    }

    public interface IExtension
    {
        string Name { get; }
        void Startup(ref object initializationData);
        void Shutdown();
    }

    public interface ICommandBar
    {
        int Count { get; }
        ICommandItem this[object Index] { get; }
    }

    public interface ICommandItem
    {
        string Caption { get; set; }
        void Execute();
        UID ID { get; }
        string Message { get; set; }
        string Tooltip { get; set; }
    }

    public interface IDockableWindow
    {
        void Show(bool Show);
    }

    public interface IDockableWindowManager
    {
        IDockableWindow GetDockableWindow(UID dockWinID);
    }

    public interface ICustomizationFilter
    {
        bool OnCustomizationEvent(esriCustomizationEvent custEventType, object eventCtx);
    }

    public interface IRootLevelMenu
    {
    }

    public enum esriCustomizationEvent { esriCEInvokeCommand = 0 }

    /// <summary>
    /// The application the host runs: a map document, a status bar, and the extensions the host
    /// loaded, which it adds to Extensions.
    /// </summary>
    public class ApplicationClass : IApplication, IMxApplication
    {
        public readonly List<IExtension> Extensions = new List<IExtension>();
        public virtual IDocument Document { get; } = new MxDocumentClass();
        public virtual IStatusBar StatusBar { get; } = new StatusBar();
        public virtual int hWnd { get { return 0; } }

        /// <summary>
        /// The filter asked before each command runs while the customization is locked; null when unlocked.
        /// </summary>
        public ICustomizationFilter CustomizationFilter { get; private set; }
        public virtual void LockCustomization(string Password, ICustomizationFilter custFilter) { CustomizationFilter = custFilter; }
        public virtual void UnlockCustomization(string Password) { CustomizationFilter = null; }

        /// <summary>
        /// The loaded extension whose class has the GUID or ProgID the UID holds; null when none.
        /// </summary>
        public virtual IExtension FindExtensionByCLSID(UID extensionCLSID)
        {
            string id = extensionCLSID.Value.ToString();
            Guid guid;
            bool isGuid = Guid.TryParse(id, out guid);
            return Extensions.FirstOrDefault(e => isGuid ? e.GetType().GUID == guid : string.Equals(Marshal.GenerateProgIdForType(e.GetType()), id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A status bar whose progress bar keeps its settings; nothing is shown.
    /// </summary>
    internal class StatusBar : IStatusBar, IStepProgressor
    {
        public IStepProgressor ProgressBar { get { return this; } }
        public int MinRange { get; set; }
        public int MaxRange { get; set; }
        public int StepValue { get; set; }
        public string Message { get; set; }
        public void HideProgressBar() { }
        public void Step() { }
        public void Show() { }
        public void Hide() { }
    }
}
