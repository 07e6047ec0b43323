// Stand-in for the host's ESRI.ArcGIS.Geometry namespace (ArcObjects is not available here): only the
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

namespace ESRI.ArcGIS.Geometry
{
    public interface IGeometry
    {
        esriGeometryType GeometryType { get; }
        ISpatialReference SpatialReference { get; set; }
        bool IsEmpty { get; }
        IEnvelope Envelope { get; }
        void Project(ISpatialReference newReferenceSystem);
        void SetEmpty();
        void SnapToSpatialReference();
    }

    public interface IEnvelope : IGeometry
    {
        double XMin { get; set; }
        double YMin { get; set; }
        double XMax { get; set; }
        double YMax { get; set; }
        void PutCoords(double XMin, double YMin, double XMax, double YMax);
        void Union(IEnvelope inEnvelope);
        void Expand(double dx, double dy, bool asRatio);
    }

    public interface IPoint : IGeometry
    {
        double X { get; set; }
        double Y { get; set; }
    }

    public interface IPointCollection
    {
        int PointCount { get; }
        IPoint get_Point(int i);
        IEnumVertex EnumVertices { get; }
    }

    public interface IPointCollection5
    {
        int PointCount { get; }
        IPoint get_Point(int i);
    }

    public interface IMultipoint : IGeometry
    {
    }

    public interface IPolycurve : IGeometry
    {
        void Densify(double maxSegmentLength, double maxDeviation);
    }

    public interface IPolyline4 : IPolycurve
    {
        void SimplifyEx(bool planarSimplify);
    }

    public interface IPolygon4 : IPolycurve
    {
        IGeometryBag ExteriorRingBag { get; }
        int ExteriorRingCount { get; }
        IGeometryBag get_InteriorRingBag(IRing exteriorRing);
        void SimplifyEx(bool allowOverlappingHoles, bool allowNonPlanarRings, bool allowReorder);
    }

    public interface IGeometryBag : IGeometry
    {
    }

    public interface IRing : IGeometry
    {
    }

    public interface IGeometryCollection
    {
        int GeometryCount { get; }
        IGeometry get_Geometry(int Index);
    }

    public interface ISegmentCollection
    {
        void HasNonLinearSegments(ref bool nonLinearSegments);
    }

    public interface ITopologicalOperator
    {
        bool IsSimple { get; }
        void Simplify();
    }

    public interface ITopologicalOperator2 : ITopologicalOperator
    {
        bool IsKnownSimple { get; set; }
    }

    public interface ITopologicalOperator3 : ITopologicalOperator2
    {
    }

    public interface ITopologicalOperator4 : ITopologicalOperator3
    {
    }

    public interface IRelationalOperator
    {
        bool Contains(IGeometry other);
    }

    public interface IArea
    {
        double Area { get; }
    }

    public interface IEnumVertex
    {
        void QueryNext(IPoint outVertex, out int outPartIndex, out int vertexIndex);
    }

    public interface IWkb
    {
        void ImportFromWkb(ref int byteCount, ref byte FirstByte);
        void ExportToWkb(ref int byteCount, out byte FirstByte);
        int WkbSize { get; }
    }

    public interface IGeometryFactory3
    {
        object CreateWkbVariantFromGeometry(IGeometry inGeometry);
    }

    public interface ISpatialReference
    {
        int FactoryCode { get; }
        string Name { get; }
        void GetDomain(out double XMin, out double XMax, out double YMin, out double YMax);
        void SetMDomain(double inMMin, double inMMax);
        void SetZDomain(double inZMin, double inZMax);
    }

    public interface ISpatialReference3 : ISpatialReference
    {
    }

    public interface IGeographicCoordinateSystem : ISpatialReference
    {
    }

    public interface IProjectedCoordinateSystem : ISpatialReference
    {
    }

    public interface ISpatialReferenceFactory2
    {
        ISpatialReference CreateSpatialReference(int srID);
        IGeographicCoordinateSystem CreateGeographicCoordinateSystem(int gcsType);
        IProjectedCoordinateSystem CreateProjectedCoordinateSystem(int pcsType);
    }

    public enum esriGeometryType { esriGeometryNull = 0, esriGeometryPoint = 1, esriGeometryMultipoint = 2, esriGeometryPolyline = 3, esriGeometryPolygon = 4, esriGeometryAny = 7 }

    public enum esriSRGeoCSType { esriSRGeoCS_WGS1984 = 4326 }

    public enum esriSRGeoCS2Type { esriSRGeoCS_X = 1 }

    public enum esriSRGeoCS3Type { esriSRGeoCS_Y = 2 }

    public enum esriSRProjCSType { esriSRProjCS_WGS1984UTM_33N = 32633 }

    public enum esriSRProjCS2Type { esriSRProjCS_X = 1 }

    public enum esriSRProjCS3Type { esriSRProjCS_Y = 2 }

    public enum esriSRProjCS4Type { esriSRProjCS_Z = 3 }

    public class EnvelopeClass : IEnvelope, IClone, IArea, IRelationalOperator
    {
        public virtual ISpatialReference SpatialReference { get; set; }
        public virtual double XMin { get; set; }
        public virtual double YMin { get; set; }
        public virtual double XMax { get; set; }
        public virtual double YMax { get; set; }
        public virtual void PutCoords(double XMin, double YMin, double XMax, double YMax) { throw new NotImplementedException(); }
        public virtual void Union(IEnvelope inEnvelope) { throw new NotImplementedException(); }
        public virtual void Expand(double dx, double dy, bool asRatio) { throw new NotImplementedException(); }
        public virtual esriGeometryType GeometryType { get; set; }
        public virtual bool IsEmpty { get; set; }
        public virtual IEnvelope Envelope { get; set; }
        public virtual void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
        public virtual void SetEmpty() { throw new NotImplementedException(); }
        public virtual void SnapToSpatialReference() { throw new NotImplementedException(); }
        public virtual IClone Clone() { throw new NotImplementedException(); }
        public virtual void Assign(IClone src) { throw new NotImplementedException(); }
        public virtual bool IsEqual(IClone other) { throw new NotImplementedException(); }
        public virtual bool IsIdentical(IClone other) { throw new NotImplementedException(); }
        public virtual double Area { get; set; }
        public virtual bool Contains(IGeometry other) { throw new NotImplementedException(); }
    }

    public class Point : IPoint
    {
        public virtual double X { get; set; }
        public virtual double Y { get; set; }
        public virtual esriGeometryType GeometryType { get; set; }
        public virtual ISpatialReference SpatialReference { get; set; }
        public virtual bool IsEmpty { get; set; }
        public virtual IEnvelope Envelope { get; set; }
        public virtual void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
        public virtual void SetEmpty() { throw new NotImplementedException(); }
        public virtual void SnapToSpatialReference() { throw new NotImplementedException(); }
    }

    public class PointClass : Point
    {
    }

    public class GeometryEnvironment : IGeometryFactory3
    {
        public virtual object CreateWkbVariantFromGeometry(IGeometry inGeometry) { throw new NotImplementedException(); }
    }

    public class GeometryEnvironmentClass : GeometryEnvironment
    {
    }

    public class SpatialReferenceEnvironmentClass : ISpatialReferenceFactory2
    {
        public virtual ISpatialReference CreateSpatialReference(int srID) { throw new NotImplementedException(); }
        public virtual IGeographicCoordinateSystem CreateGeographicCoordinateSystem(int gcsType) { throw new NotImplementedException(); }
        public virtual IProjectedCoordinateSystem CreateProjectedCoordinateSystem(int pcsType) { throw new NotImplementedException(); }
    }

    public class UnknownCoordinateSystemClass : ISpatialReference
    {
        public virtual int FactoryCode { get; set; }
        public virtual string Name { get; set; }
        public virtual void GetDomain(out double XMin, out double XMax, out double YMin, out double YMax) { throw new NotImplementedException(); }
        public virtual void SetMDomain(double inMMin, double inMMax) { throw new NotImplementedException(); }
        public virtual void SetZDomain(double inZMin, double inZMax) { throw new NotImplementedException(); }
    }
}
