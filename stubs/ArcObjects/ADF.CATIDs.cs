// Stand-in for the host's ESRI.ArcGIS.ADF.CATIDs namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.ADF.CATIDs
{
    public static class MxCommands
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class MxCommandBars
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class GxCommandBars
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class GMxCommandBars
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class GxObjectFactory
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class GxShortcutContextMenuCommands
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class NativeTypes
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }
}

namespace ESRI.ArcGIS.ADF.CATIDs
{
    public static class MxExtension
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class GxExtension
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }

    public static class PlugInWorkspaceFactoryHelpers
    {
        public static void Register(string regKey) { throw new NotImplementedException(); }
        public static void Unregister(string regKey) { throw new NotImplementedException(); }
    }
}
