// Stand-in for the host's ESRI.ArcGIS.CatalogUI namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.CatalogUI
{
    public interface IGxApplication
    {
        IGxCatalog Catalog { get; }
        void ExpandSelection();
        void Refresh(string Location);
        IGxObject SelectedObject { get; }
        IGxSelection Selection { get; }
        IGxTreeView TreeView { get; }
        IGxView View { get; set; }
    }

    public interface IGxView
    {
    }

    public interface IGxObjectWizard
    {
        void Invoke(int hParentWnd);
    }

    public interface IGxContentsView : IGxView
    {
    }

    public interface IGxTreeView : IGxView
    {
        void ExpandSelection(IGxSelection selection);
    }

    public interface ISpatialReferenceDialog
    {
        ISpatialReference DoModalCreate(bool allowProjection, bool allowModification, bool allowImport, int hParentWnd);
    }

    public class GxDialog : IGxObjectFilterCollection
    {
        public virtual bool AllowMultiSelect { get; set; }
        /// <summary>
        /// Throws here, unlike ArcObjects, which shows the modal browse dialog and reports whether
        /// a selection was confirmed.
        /// </summary>
        public virtual bool DoModalOpen(int parentWindow, out IEnumGxObject Selection) { throw new NotImplementedException(); }
        public virtual bool RememberLocation { get; set; }
        public virtual string Title { get; set; }
        public virtual void AddFilter(IGxObjectFilter filter, bool defaultFilter) { throw new NotImplementedException(); }
    }

    public class GxDialogClass : GxDialog
    {
    }

    public class SpatialReferenceDialogClass : ISpatialReferenceDialog
    {
        /// <summary>
        /// Throws here, unlike ArcObjects, which shows a dialog and returns the spatial reference
        /// made.
        /// </summary>
        public virtual ISpatialReference DoModalCreate(bool allowProjection, bool allowModification, bool allowImport, int hParentWnd) { throw new NotImplementedException(); }
    }
}
