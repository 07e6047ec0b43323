// Stand-in for the host's ESRI.ArcGIS.DataSourcesGDB namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public class InMemoryWorkspaceFactoryClass : IWorkspaceFactory
    {
        public virtual IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd) { throw new NotImplementedException(); }
        public virtual UID GetClassID() { throw new NotImplementedException(); }
        public virtual IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames) { throw new NotImplementedException(); }
        public virtual IWorkspace OpenFromFile(string FileName, int hWnd) { throw new NotImplementedException(); }
    }

    public class SdeWorkspaceFactoryClass : IWorkspaceFactory
    {
        public virtual IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd) { throw new NotImplementedException(); }
        public virtual UID GetClassID() { throw new NotImplementedException(); }
        public virtual IWorkspaceName GetWorkspaceName(string parentDirectory, IFileNames FileNames) { throw new NotImplementedException(); }
        public virtual IWorkspace OpenFromFile(string FileName, int hWnd) { throw new NotImplementedException(); }
    }
}
