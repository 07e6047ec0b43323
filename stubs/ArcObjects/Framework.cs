// Stand-in for the host's ESRI.ArcGIS.Framework namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Members no runnable job reaches throw NotImplementedException.
using System;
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
}
