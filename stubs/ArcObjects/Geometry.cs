// Stand-in for the host's ESRI.ArcGIS.Geometry namespace (ArcObjects is not available here): only the
// types and members the add-in uses. Geometries keep their coordinates in NetTopologySuite geometries;
// coordinates are not reprojected, and Z and M values are not kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.IO;
using NG = NetTopologySuite.Geometries;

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

    public enum esriGeometryType { esriGeometryNull = 0, esriGeometryPoint = 1, esriGeometryMultipoint = 2, esriGeometryPolyline = 3, esriGeometryPolygon = 4, esriGeometryEnvelope = 5, esriGeometryPath = 6, esriGeometryAny = 7, esriGeometryRing = 11, esriGeometryBag = 17 }

    // The add-in enumerates these and names none of their members.
    public enum esriSRGeoCSType { }

    public enum esriSRGeoCS2Type { }

    public enum esriSRGeoCS3Type { }

    public enum esriSRProjCSType { }

    public enum esriSRProjCS2Type { }

    public enum esriSRProjCS3Type { }

    public enum esriSRProjCS4Type { }

    /// <summary>
    /// Shared base of the stand-in geometries. Nts (the stand-in's own member) holds the coordinates;
    /// each geometry class keeps it in its own shape (polylines as MultiLineString, polygons as
    /// MultiPolygon, multipoints as MultiPoint).
    /// </summary>
    public abstract class GeometryBase : IGeometry, IClone, IWkb, IArea, IRelationalOperator, ITopologicalOperator4, IPointCollection, IPointCollection5, IGeometryCollection, ISegmentCollection
    {
        internal static readonly NG.GeometryFactory Factory = new NG.GeometryFactory();
        private NG.Geometry _nts;

        public virtual NG.Geometry Nts
        {
            get { return _nts ?? (_nts = Fit(Factory.CreateGeometryCollection())); }
            set { _nts = Fit(value); }
        }

        /// <summary>
        /// The geometry in this class's shape; a geometry of another kind fails the cast.
        /// </summary>
        protected abstract NG.Geometry Fit(NG.Geometry g);

        public abstract esriGeometryType GeometryType { get; }
        public virtual ISpatialReference SpatialReference { get; set; }
        public virtual bool IsEmpty { get { return Nts.IsEmpty; } }

        public virtual IEnvelope Envelope
        {
            get { return new EnvelopeClass { SpatialReference = SpatialReference, Nts = Nts }; }
        }

        /// <summary>
        /// Only assigns the spatial reference: coordinates are not transformed, so a change between
        /// two known coordinate systems is refused.
        /// </summary>
        public virtual void Project(ISpatialReference newReferenceSystem)
        {
            if (SpatialReference != null && newReferenceSystem != null && SpatialReference.FactoryCode != 0
                && newReferenceSystem.FactoryCode != 0 && SpatialReference.FactoryCode != newReferenceSystem.FactoryCode)
                throw new NotSupportedException(string.Format("The stand-in cannot project from {0} to {1}", SpatialReference.FactoryCode, newReferenceSystem.FactoryCode));
            SpatialReference = newReferenceSystem;
        }

        public virtual void SetEmpty() { Nts = Factory.CreateGeometryCollection(); }

        // Coordinates are kept at full precision: there is no grid to snap to, and no curves.
        public virtual void SnapToSpatialReference() { }
        /// <summary>
        /// ArcObjects adds vertices so that no segment is longer than maxSegmentLength. This stub's
        /// empty body leaves every geometry as it was.
        /// </summary>
        public virtual void Densify(double maxSegmentLength, double maxDeviation) { }
        public virtual void HasNonLinearSegments(ref bool nonLinearSegments) { nonLinearSegments = false; }

        public virtual IClone Clone() { return (IClone)MemberwiseClone(); }

        public unsafe virtual void ImportFromWkb(ref int byteCount, ref byte FirstByte)
        {
            var wkb = new byte[byteCount];
            fixed (byte* p = &FirstByte)
                Marshal.Copy((IntPtr)p, wkb, 0, byteCount);
            Nts = new WKBReader().Read(wkb);
        }

        /// <summary>
        /// One-part polylines and polygons are written as LineString and Polygon.
        /// </summary>
        internal byte[] Wkb()
        {
            NG.Geometry g = Nts;
            if (g.NumGeometries == 1 && (g is NG.MultiLineString || g is NG.MultiPolygon))
                g = g.GetGeometryN(0);
            return new WKBWriter().Write(g);
        }

        public virtual double Area { get { return Nts.Area; } }
        public virtual bool Contains(IGeometry other) { return Nts.Contains(((GeometryBase)other).Nts); }

        public virtual bool IsKnownSimple { get; set; }
        public virtual bool IsSimple { get { return Nts is NG.IPolygonal ? Nts.IsValid : Nts.IsSimple; } }

        public virtual void Simplify()
        {
            Nts = NG.Utilities.GeometryFixer.Fix(Nts);
            IsKnownSimple = true;
        }

        public virtual void SimplifyEx(bool planarSimplify) { Simplify(); }
        /// <summary>
        /// The three flags are ignored in this stub, and each call repairs the geometry the same
        /// way Simplify does. In ArcObjects these flags change how rings are kept or reordered.
        /// </summary>
        public virtual void SimplifyEx(bool allowOverlappingHoles, bool allowNonPlanarRings, bool allowReorder) { Simplify(); }

        /// <summary>
        /// The parts: paths of a polyline, rings of a polygon (each exterior ring before its holes),
        /// points of a multipoint.
        /// </summary>
        internal virtual List<IGeometry> Parts()
        {
            var parts = new List<IGeometry>();
            for (int i = 0; i < Nts.NumGeometries; i++)
            {
                NG.Geometry g = Nts.GetGeometryN(i);
                var polygon = g as NG.Polygon;
                if (polygon == null)
                    parts.Add(Wrap(g, SpatialReference));
                else if (!polygon.IsEmpty)
                    parts.AddRange(new[] { polygon.Shell }.Concat(polygon.Holes).Select(r => new RingClass { Nts = r, Owner = polygon, SpatialReference = SpatialReference }));
            }
            return parts;
        }

        public virtual int GeometryCount { get { return Parts().Count; } }
        public virtual IGeometry get_Geometry(int Index) { return Parts()[Index]; }

        public virtual int PointCount { get { return Nts.NumPoints; } }
        public virtual IPoint get_Point(int i) { return (IPoint)Wrap(Factory.CreatePoint(Nts.Coordinates[i]), SpatialReference); }

        public virtual IEnumVertex EnumVertices
        {
            get { return new EnumVertex(Parts().Select(p => ((GeometryBase)p).Nts.Coordinates).ToList()); }
        }

        /// <summary>
        /// A stand-in geometry of the host's type, empty.
        /// </summary>
        public static GeometryBase Create(esriGeometryType type)
        {
            switch (type)
            {
                case esriGeometryType.esriGeometryPoint: return new PointClass();
                case esriGeometryType.esriGeometryMultipoint: return new MultipointClass();
                case esriGeometryType.esriGeometryPolyline: return new PolylineClass();
                case esriGeometryType.esriGeometryPolygon: return new PolygonClass();
                case esriGeometryType.esriGeometryEnvelope: return new EnvelopeClass();
                case esriGeometryType.esriGeometryPath: return new PathClass();
                case esriGeometryType.esriGeometryRing: return new RingClass();
                default: throw new ArgumentException("No stand-in geometry for " + type);
            }
        }

        /// <summary>
        /// A stand-in geometry holding a NetTopologySuite geometry of a matching kind.
        /// </summary>
        public static GeometryBase Wrap(NG.Geometry g, ISpatialReference spatialReference)
        {
            GeometryBase geometry = Create(g is NG.Point ? esriGeometryType.esriGeometryPoint
                : g is NG.MultiPoint ? esriGeometryType.esriGeometryMultipoint
                : g is NG.LineString ? esriGeometryType.esriGeometryPath
                : g is NG.IPolygonal ? esriGeometryType.esriGeometryPolygon
                : esriGeometryType.esriGeometryPolyline);
            geometry.Nts = g;
            geometry.SpatialReference = spatialReference;
            return geometry;
        }
    }

    internal class EnumVertex : IEnumVertex
    {
        private readonly List<NG.Coordinate[]> _parts;
        private int _part, _vertex;

        public EnumVertex(List<NG.Coordinate[]> parts) { _parts = parts; }

        /// <summary>
        /// Gives -1 as part and vertex index after the last vertex.
        /// </summary>
        public void QueryNext(IPoint outVertex, out int outPartIndex, out int vertexIndex)
        {
            while (_part < _parts.Count && _vertex >= _parts[_part].Length)
            {
                _part++;
                _vertex = 0;
            }
            if (_part >= _parts.Count)
            {
                outPartIndex = vertexIndex = -1;
                return;
            }
            NG.Coordinate c = _parts[_part][_vertex];
            ((GeometryBase)outVertex).Nts = GeometryBase.Factory.CreatePoint(new NG.Coordinate(c.X, c.Y));
            outPartIndex = _part;
            vertexIndex = _vertex++;
        }
    }

    public class Point : GeometryBase, IPoint
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPoint; } }
        protected override NG.Geometry Fit(NG.Geometry g) { return g.IsEmpty ? Factory.CreatePoint() : (NG.Point)g; }
        public override bool IsEmpty { get { return double.IsNaN(X) || double.IsNaN(Y); } }

        public virtual double X
        {
            get { return Nts.IsEmpty ? double.NaN : ((NG.Point)Nts).X; }
            set { Nts = Factory.CreatePoint(new NG.Coordinate(value, Y)); }
        }

        public virtual double Y
        {
            get { return Nts.IsEmpty ? double.NaN : ((NG.Point)Nts).Y; }
            set { Nts = Factory.CreatePoint(new NG.Coordinate(X, value)); }
        }
    }

    public class PointClass : Point
    {
    }

    public class MultipointClass : GeometryBase, IMultipoint
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryMultipoint; } }

        protected override NG.Geometry Fit(NG.Geometry g)
        {
            return g.IsEmpty ? Factory.CreateMultiPoint() : g is NG.Point ? Factory.CreateMultiPoint(new[] { (NG.Point)g }) : (NG.MultiPoint)g;
        }
    }

    public class PolylineClass : GeometryBase, IPolyline4
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolyline; } }

        protected override NG.Geometry Fit(NG.Geometry g)
        {
            return g.IsEmpty ? Factory.CreateMultiLineString() : g is NG.LineString ? Factory.CreateMultiLineString(new[] { (NG.LineString)g }) : (NG.MultiLineString)g;
        }
    }

    public class PolygonClass : GeometryBase, IPolygon4
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolygon; } }

        protected override NG.Geometry Fit(NG.Geometry g)
        {
            return g.IsEmpty ? Factory.CreateMultiPolygon() : g is NG.Polygon ? Factory.CreateMultiPolygon(new[] { (NG.Polygon)g }) : (NG.MultiPolygon)g;
        }

        public virtual int ExteriorRingCount { get { return Nts.NumGeometries; } }

        public virtual IGeometryBag ExteriorRingBag
        {
            get { return new GeometryBagClass(Parts().Where(r => ((RingClass)r).Nts == ((RingClass)r).Owner.Shell)); }
        }

        public virtual IGeometryBag get_InteriorRingBag(IRing exteriorRing)
        {
            NG.Polygon owner = ((RingClass)exteriorRing).Owner;
            return new GeometryBagClass(Parts().Where(r => ((RingClass)r).Owner == owner && ((RingClass)r).Nts != owner.Shell));
        }
    }

    public class PathClass : GeometryBase
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPath; } }
        protected override NG.Geometry Fit(NG.Geometry g) { return g.IsEmpty ? Factory.CreateLineString() : (NG.LineString)g; }
    }

    public class RingClass : PathClass, IRing
    {
        /// <summary>
        /// The polygon whose exterior or interior ring this is.
        /// </summary>
        internal NG.Polygon Owner;

        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryRing; } }
    }

    public class GeometryBagClass : GeometryBase, IGeometryBag
    {
        private readonly List<IGeometry> _items;

        public GeometryBagClass() : this(Enumerable.Empty<IGeometry>()) { }

        internal GeometryBagClass(IEnumerable<IGeometry> items) { _items = items.ToList(); }

        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryBag; } }

        public override NG.Geometry Nts
        {
            get { return Factory.BuildGeometry(_items.Select(i => ((GeometryBase)i).Nts)); }
            set { throw new NotSupportedException("A geometry bag is built from its geometries"); }
        }

        protected override NG.Geometry Fit(NG.Geometry g) { return g; }
        internal override List<IGeometry> Parts() { return _items.ToList(); }
    }

    public class EnvelopeClass : GeometryBase, IEnvelope
    {
        public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryEnvelope; } }
        public virtual double XMin { get; set; } = double.NaN;
        public virtual double YMin { get; set; } = double.NaN;
        public virtual double XMax { get; set; } = double.NaN;
        public virtual double YMax { get; set; } = double.NaN;
        public override bool IsEmpty { get { return double.IsNaN(XMin) || double.IsNaN(YMin) || double.IsNaN(XMax) || double.IsNaN(YMax); } }

        public override NG.Geometry Nts
        {
            get { return IsEmpty ? Factory.CreatePolygon() : Factory.ToGeometry(new NG.Envelope(XMin, XMax, YMin, YMax)); }
            set
            {
                NG.Envelope e = value.EnvelopeInternal;
                if (e.IsNull)
                    XMin = YMin = XMax = YMax = double.NaN;
                else
                    PutCoords(e.MinX, e.MinY, e.MaxX, e.MaxY);
            }
        }

        protected override NG.Geometry Fit(NG.Geometry g) { return g; }

        public virtual void PutCoords(double XMin, double YMin, double XMax, double YMax)
        {
            this.XMin = XMin;
            this.YMin = YMin;
            this.XMax = XMax;
            this.YMax = YMax;
        }

        public virtual void Union(IEnvelope inEnvelope)
        {
            var e = new NG.Envelope(Nts.EnvelopeInternal);
            e.ExpandToInclude(((GeometryBase)inEnvelope).Nts.EnvelopeInternal);
            Nts = Factory.ToGeometry(e);
        }

        /// <summary>
        /// Adds dx and dy on each side; the add-in does not expand by a ratio.
        /// </summary>
        public virtual void Expand(double dx, double dy, bool asRatio)
        {
            // ArcObjects would scale the width by dx and the height by dy about the centre when
            // asRatio is true. This stub throws instead.
            if (asRatio)
                throw new NotImplementedException();
            var e = new NG.Envelope(Nts.EnvelopeInternal);
            e.ExpandBy(dx, dy);
            Nts = Factory.ToGeometry(e);
        }
    }

    public class GeometryEnvironment : IGeometryFactory3
    {
        /// <summary>
        /// The geometry's WKB as a byte array.
        /// </summary>
        public virtual object CreateWkbVariantFromGeometry(IGeometry inGeometry) { return ((GeometryBase)inGeometry).Wkb(); }
    }

    /// <summary>
    /// A spatial reference known by its factory code only: no projection parameters are kept.
    /// </summary>
    public abstract class SpatialReferenceBase : ISpatialReference3
    {
        public virtual int FactoryCode { get; internal set; }
        public virtual string Name { get { throw new NotImplementedException(); } }
        /// <summary>
        /// This is a fixed domain of ±1e9 on both axes, replaced only by the geographic subclass.
        /// ArcObjects derives the XY domain from the coordinate system and its precision.
        /// </summary>
        internal double[] Domain = { -1e9, 1e9, -1e9, 1e9 };

        public virtual void GetDomain(out double XMin, out double XMax, out double YMin, out double YMax)
        {
            XMin = Domain[0];
            XMax = Domain[1];
            YMin = Domain[2];
            YMax = Domain[3];
        }

        // The stand-in geometries keep no M or Z values, so their domains are not kept either.
        public virtual void SetMDomain(double inMMin, double inMMax) { }
        public virtual void SetZDomain(double inZMin, double inZMax) { }
    }

    public class GeographicCoordinateSystemClass : SpatialReferenceBase, IGeographicCoordinateSystem
    {
        public GeographicCoordinateSystemClass() { Domain = new double[] { -180, 180, -90, 90 }; }
    }

    public class ProjectedCoordinateSystemClass : SpatialReferenceBase, IProjectedCoordinateSystem
    {
    }

    public class UnknownCoordinateSystemClass : SpatialReferenceBase
    {
    }

    public class SpatialReferenceEnvironmentClass : ISpatialReferenceFactory2
    {
        /// <summary>
        /// Geographic for the EPSG and Esri geographic code ranges, projected otherwise.
        /// </summary>
        public virtual ISpatialReference CreateSpatialReference(int srID)
        {
            // This stub accepts any positive code and picks the kind by range alone. For example,
            // 4326 gives a geographic system and 3857 gives a projected one. ArcObjects instead
            // looks the code up in its own tables and fails for a code it does not know.
            if (srID >= 4000 && srID < 5000 || srID >= 37000 && srID < 38000 || srID >= 104000 && srID < 105000)
                return CreateGeographicCoordinateSystem(srID);
            return CreateProjectedCoordinateSystem(srID);
        }

        public virtual IGeographicCoordinateSystem CreateGeographicCoordinateSystem(int gcsType)
        {
            return new GeographicCoordinateSystemClass { FactoryCode = Valid(gcsType) };
        }

        public virtual IProjectedCoordinateSystem CreateProjectedCoordinateSystem(int pcsType)
        {
            return new ProjectedCoordinateSystemClass { FactoryCode = Valid(pcsType) };
        }

        private static int Valid(int code)
        {
            if (code <= 0)
                throw new ArgumentException("No spatial reference has the factory code " + code);
            return code;
        }
    }
}
