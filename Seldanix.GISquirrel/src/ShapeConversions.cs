/*
 * Turns ArcObjects geometries into WKB byte arrays written by hand and, for SQL Server, into
 * SqlGeometry values. ConvertEsriGeometryToWkb projects the geometry into the target spatial
 * reference and dispatches by type. Points and multipoints have fixed sizes. Polylines and
 * polygons are first generalized (simplified, with curves densified into straight segments), then
 * written as MultiLineString or MultiPolygon, the array growing as each part is appended. The
 * public converters retry once after SimplifyEx and return null instead of throwing.
 * ConvertEsriGeometryToSqlGeometry adds repair steps in turn: a validity check, simplify and
 * rebuild, MakeValid, the platform's own WKB export, and a NetTopologySuite re-encode.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using System.Data;

namespace Seldanix.GISquirrel
{
    /// <summary>Utilties class for converting shapes to database-appropriate formats</summary>
    internal static class ShapeConversions
    {
        /// <summary>
        /// WKB byte-order flag, where 1 means little-endian and 0 big-endian. BitConverter writes
        /// every number below in machine order, so the flag follows the machine's endianness.
        /// </summary>
        internal static byte WkbByteOrderByte = Convert.ToByte(BitConverter.IsLittleEndian ? 1 : 0);
        /// <summary>
        /// OGC WKB geometry type codes as 4-byte integers in machine order: Point 1, LineString 2,
        /// Polygon 3, MultiPoint 4, MultiLineString 5, MultiPolygon 6.
        /// </summary>
        internal static byte[] WkbGeomTypeBytesPoint = BitConverter.GetBytes(1);
        internal static byte[] WkbGeomTypeBytesMultiPoint = BitConverter.GetBytes(4);
        internal static byte[] WkbGeomTypeBytesLinestring = BitConverter.GetBytes(2);
        internal static byte[] WkbGeomTypeBytesMultiLinestring = BitConverter.GetBytes(5);
        internal static byte[] WkbGeomTypeBytesPolygon = BitConverter.GetBytes(3);
        internal static byte[] WkbGeomTypeBytesMultiPolygon = BitConverter.GetBytes(6);

        /// <summary>Converts an ESRI geometry and its ISpatialReference (projection) 
        /// to Microsoft SqlTypes.SqlGeometry. Handles things like curved elements,
        /// and the conflict between ESRI using "segments" and SQL using "rings"</summary>
        internal static Microsoft.SqlServer.Types.SqlGeometry ConvertEsriGeometryToSqlGeometry(IGeometry geometry, ISpatialReference spatialReference)
        {
            // The factory code becomes the SRID for every attempt below.
            int epsg = spatialReference.FactoryCode;

            // Skip the preliminary checks and simplification, go straight for conversion
            try
            {
                Microsoft.SqlServer.Types.SqlGeometry result = Microsoft.SqlServer.Types.SqlGeometry.STGeomFromWKB(new System.Data.SqlTypes.SqlBytes(ConvertEsriGeometryToWkb(geometry, spatialReference)), epsg);

                // A WKB that parses but is invalid gets one simplify-and-rebuild pass. If it is
                // still invalid, SQL Server's MakeValid repairs it, which can change the shape.
                if (!result.STIsValid())
                {
                    // Try to fix invalid features that ESRI said were valid
                    TrySimplifyGeom(ref geometry);

                    result = Microsoft.SqlServer.Types.SqlGeometry.STGeomFromWKB(new System.Data.SqlTypes.SqlBytes(ConvertEsriGeometryToWkb(geometry, spatialReference)), epsg);

                    if (!result.STIsValid())
                        result = result.MakeValid();
                }

                return result;
            }
            catch
            {
                // something went wrong, run generalization code before retrying
                try
                {
                    // Reached when building or parsing threw; this retry returns its result
                    // without any validity check.
                    TrySimplifyGeom(ref geometry);

                    return Microsoft.SqlServer.Types.SqlGeometry.STGeomFromWKB(new System.Data.SqlTypes.SqlBytes(ConvertEsriGeometryToWkb(geometry, spatialReference)), epsg);
                }
                catch
                {
                    byte[] wkb = new byte[0];
                    try
                    {
                        // Last resorts use the platform's own WKB export, then re-encode it
                        // through NetTopologySuite; wkb starts empty so the final attempt
                        // always has an array.
                        wkb = (byte[])((IGeometryFactory3)new GeometryEnvironment()).CreateWkbVariantFromGeometry(geometry);
                        return Microsoft.SqlServer.Types.SqlGeometry.STGeomFromWKB(new System.Data.SqlTypes.SqlBytes(wkb), epsg);
                    }
                    catch
                    {
                        try
                        {
                            // If the platform export itself failed, wkb is still empty, so this
                            // last attempt fails as well. Any exception here reaches the caller.
                            return Microsoft.SqlServer.Types.SqlGeometry.STGeomFromWKB(new System.Data.SqlTypes.SqlBytes(GetWkbfromWkb(wkb)), epsg);
                        }
                        catch { throw; }
                    }
                }
            }
        }

        /// <summary>
        /// Projection changes the geometry object in place, so the caller's geometry ends up in the
        /// target spatial reference. Geometries that already share the factory code are not
        /// projected.
        /// </summary>
        internal static byte[] ConvertEsriGeometryToWkb(IGeometry geometry, ISpatialReference spatialReference)
        {
            byte[] wkb = null;

            try
            {
                // Project first
                if (geometry.SpatialReference.FactoryCode != spatialReference.FactoryCode)
                    geometry.Project(spatialReference);

                // Route to appropriate conversion type
                switch (geometry.GeometryType)
                {
                    case esriGeometryType.esriGeometryPoint:
                        wkb = ConvertEsriPointToWkbPoint((IPoint)geometry);
                        break;

                    case esriGeometryType.esriGeometryMultipoint:
                        wkb = ConvertEsriMultiPointToWkbMultiPoint((IMultipoint)geometry);
                        break;

                    case esriGeometryType.esriGeometryPolyline:
                        // Will always output linestrings as MultiLineString because that closer reflects how ESRI structures polylines (with "segments"),
                        // even if the polyline is just a single segment.
                        // For safety, will always run Geometry.Generalize() to correct the Polyline into SQL format
                        wkb = ConvertEsriPolylineToWkbMultiLineString(true, (IPolyline4)geometry);
                        break;

                    case esriGeometryType.esriGeometryPolygon:
                        // Will output the Polygon as a MultiPolygon structure because ESRI structures polygons slightly
                        // differently to SQL ones.
                        // To be extra safe, will always run Geometry.Generalize() to correct the polygon into SQL format
                        wkb = ConvertEsriPolygonToWkbMultiPolygon(true, (IPolygon4)geometry);
                        break;

                    default:
                        // Types other than point, multipoint, polyline and polygon, such as
                        // envelopes or multipatches, end here.
                        throw new Exception("Unsupported geometry type");
                }

                return wkb;
            }
            catch { throw; }
        }

        /// <summary>
        /// Only SQL Server errors that mention MakeValid get the replacement text; every other
        /// message is returned unchanged.
        /// </summary>
        internal static string MakeValidMessage(Seldanix.GISquirrel.DatabaseType databaseType, string origMsg)
        {
            if (databaseType == DatabaseType.MssqlSpatial && origMsg.Contains("MakeValid"))
                return "SQL Server failed to insert the geometry despite multiple\nattempts to repair it, including SQL Server's own MakeValid method.\nHint: this is often due to duplicate vertices.";

            return origMsg;            
        }

        #region Point geometry conversions

        /// <summary>
        /// Size is 1 order byte + 4 type bytes + 8 for X + 8 for Y = 21. Example: a point at (10,
        /// 20) becomes the order flag, type 1, then the doubles 10 and 20. Byte order follows the
        /// machine, and any failure returns null.
        /// </summary>
        internal static byte[] ConvertEsriPointToWkbPoint(IPoint point)
        {
            try
            {
                byte[] wkb = null;

                // Little Endian (1, index 0), Point (1, index 1:4), 8 bytes for X (double), 8 bytes for Y (double)
                wkb = new byte[21];

                int counter = 0;
                ConvertEsriPointToWkb(ref point, ref counter, ref wkb);

                return wkb;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each point is a full 21-byte WKB point after the 9-byte header. Example: 3 points take 9
        /// + 3 × 21 = 72 bytes, and an empty multipoint gives just the header.
        /// </summary>
        internal static byte[] ConvertEsriMultiPointToWkbMultiPoint(IMultipoint mpoint)
        {
            try
            {
                IPointCollection5 pcoll = (IPointCollection5)mpoint;

                int count = pcoll.PointCount;
                byte[] wkb = null;

                // Little Endian (1), MultiPoint (1:4), Count (4:8) + 21 bytes * number of points (each point has his own little endian, point type and two doubles)
                wkb = new byte[count * 21 + 9];

                wkb[0] = WkbByteOrderByte;
                Buffer.BlockCopy(WkbGeomTypeBytesMultiPoint, 0, wkb, 1, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(count), 0, wkb, 5, 4);

                IPoint point;
                int wkbIndx = 9;

                // ConvertEsriPointToWkb advances wkbIndx by 21 each time, so the last point ends
                // exactly at the array's end.
                for (int ptx = 0; ptx < count; ptx++)
                {
                    point = pcoll.get_Point(ptx);

                    ConvertEsriPointToWkb(ref point, ref wkbIndx, ref wkb);
                }

                return wkb;
            }
            catch { return null; }
        }
        #endregion

        #region Linestring geometry conversions

        /// <summary>
        /// Writes only the first path of the polyline as a single LineString; further paths are not
        /// included. On the first failure the polyline is simplified and the loop retries once, and
        /// a second failure returns null.
        /// </summary>
        internal static byte[] ConvertEsriPolylineToWkbLineString(bool generalize, IPolyline4 pline)
        {
            try
            {
                bool runSimplify = true;

                if (generalize)
                    GeneralizeSegments(false, ref pline);

                while (true)
                {
                    try
                    {
                        IGeometryCollection geomCol = (IGeometryCollection)pline;

                        int wkbIndx = 0;
                        byte[] wkb = null;
                        // Starts empty because the private overload resizes the array itself.
                        // Example: a 2-point path gives 9 + 2 × 16 = 41 bytes.
                        wkb = new byte[0];

                        IGeometry segment = geomCol.get_Geometry(0);
                        ConvertEsriPolylineToWkbLineString(ref segment, ref wkbIndx, ref wkb);

                        return wkb;
                    }
                    catch
                    {
                        if (runSimplify)
                        {
                            runSimplify = false;
                            pline.SimplifyEx(true);
                        }
                        else return null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Each path becomes one LineString inside a MultiLineString. Example: paths of 3 and 2
        /// points give 9 + (9 + 48) + (9 + 32) = 107 bytes. The retry after SimplifyEx rebuilds the
        /// whole array from scratch, so nothing from the failed pass remains.
        /// </summary>
        internal static byte[] ConvertEsriPolylineToWkbMultiLineString(bool generalize, IPolyline4 pline)
        {
            try
            {
                bool runSimplify = true;

                if (generalize)
                    GeneralizeSegments(false, ref pline);

                while (true)
                {
                    try
                    {
                        // Determine how many segments exist
                        IGeometryCollection geomCol = (IGeometryCollection)pline;
                        int segCount = geomCol.GeometryCount;

                        // Create the wkb object itself (9 bytes: 1 for byte order, 4 for geometry type, 4 for count)
                        byte[] wkb = null;
                        wkb = new byte[9];

                        wkb[0] = WkbByteOrderByte;
                        Buffer.BlockCopy(WkbGeomTypeBytesMultiLinestring, 0, wkb, 1, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(segCount), 0, wkb, 5, 4);

                        // Fill it one geometry at a time
                        int wkbIndx = 9;

                        for (int x = 0; x < segCount; x++)
                        {
                            IGeometry segment = geomCol.get_Geometry(x);

                            ConvertEsriPolylineToWkbLineString(ref segment, ref wkbIndx, ref wkb);
                        }

                        return wkb;
                    }
                    catch
                    {
                        if (runSimplify)
                        {
                            runSimplify = false;
                            pline.SimplifyEx(true);
                        }
                        else return null;
                    }
                }
            }
            catch { return null; }
        }
        #endregion

        #region Polygon geometry conversions

        /// <summary>
        /// Writes only the first exterior ring and its interior rings as one WKB Polygon. It
        /// retries once after SimplifyEx and returns null on a second failure.
        /// </summary>
        internal static byte[] ConvertEsriPolygonToWkbPolygon(bool generalize, ref IPolygon4 polygon)
        {
            try
            {
                bool runSimplify = true;

                if (generalize)
                    GeneralizeSegments(false, ref polygon);

                while (true)
                {
                    try
                    {
                        IRing extRing = (IRing)((IGeometryCollection)polygon.ExteriorRingBag).get_Geometry(0);

                        int wkbIndx = 0;
                        byte[] wkb = null;
                        wkb = new byte[0];

                        ConvertEsriPolygonToWkbPolygon(ref polygon, ref extRing, ref wkbIndx, ref wkb);

                        return wkb;
                    }
                    catch
                    {
                        if (runSimplify)
                        {
                            runSimplify = false;
                            polygon.SimplifyEx(true, true, false);
                        }
                        else return null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Each exterior ring, with the interior rings ArcObjects assigns to it, becomes one
        /// Polygon in a MultiPolygon. Example: one 5-point exterior ring holding one 4-point hole
        /// gives 9 + (13 + 80) + (4 + 64) = 170 bytes.
        /// </summary>
        internal static byte[] ConvertEsriPolygonToWkbMultiPolygon(bool generalize, IPolygon4 polygon)
        {
            try
            {
                bool runSimplify = true;

                if (generalize)
                    GeneralizeSegments(false, ref polygon);

                while (true)
                {
                    try
                    {
                        // Determine how many exterior rings exist
                        IGeometryCollection extRings = (IGeometryCollection)polygon.ExteriorRingBag;
                        // This count drives the loop, and the header below reads the same
                        // property, so the header and the number of polygons written agree.
                        int extRingCount = polygon.ExteriorRingCount;

                        // Create the wkb object itself (9 bytes: 1 for byte order, 4 for geometry type, 4 for count)
                        byte[] wkb = null;
                        wkb = new byte[9];

                        wkb[0] = WkbByteOrderByte;
                        Buffer.BlockCopy(WkbGeomTypeBytesMultiPolygon, 0, wkb, 1, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(polygon.ExteriorRingCount), 0, wkb, 5, 4);

                        // Fill it one geometry at a time
                        int wkbIndx = 9;

                        for (int x = 0; x < extRingCount; x++)
                        {
                            IRing extRing = (IRing)extRings.get_Geometry(x);

                            ConvertEsriPolygonToWkbPolygon(ref polygon, ref extRing, ref wkbIndx, ref wkb);
                        }

                        return wkb;
                    }
                    catch
                    {
                        if (runSimplify)
                        {
                            runSimplify = false;
                            polygon.SimplifyEx(true, true, false);
                        }
                        else return null;
                    }
                }
            }
            catch { return null; }
        }
        #endregion

        /// <summary>
        /// Setting IsKnownSimple to false makes Simplify re-examine the geometry instead of
        /// trusting an earlier simple flag. Points and other types are left as they are.
        /// </summary>
        private static void TrySimplifyGeom(ref IGeometry geometry)
        {
            try
            {
                ITopologicalOperator4 topOp4;
                switch(geometry.GeometryType)
                {
                    case esriGeometryType.esriGeometryPolyline:
                        topOp4 = geometry as ITopologicalOperator4;
                        if (topOp4 != null)
                        {
                            topOp4.IsKnownSimple = false;
                            topOp4.Simplify();
                        }                      
                        break;

                    case esriGeometryType.esriGeometryPolygon:
                        topOp4 = geometry as ITopologicalOperator4;
                        if (topOp4 != null)
                        {
                            topOp4.IsKnownSimple = false;
                            topOp4.Simplify();
                        }
                        break;

                    case esriGeometryType.esriGeometryMultipoint:
                        ITopologicalOperator2 topOp2 = geometry as ITopologicalOperator2;
                        if (topOp2 != null)
                        {
                            topOp2.IsKnownSimple = false;
                            topOp2.Simplify();
                        }
                        break;
                }
            }
            catch
            {
                // If this fails, ESRI doesn't like us trying to simplify this feature
                ITopologicalOperator topOp = geometry as ITopologicalOperator;
                // Falls back to the plain ITopologicalOperator Simplify. If the geometry lacks
                // even that interface, the original exception is rethrown.
                if (topOp != null)
                    topOp.Simplify();
                else
                    throw;
            }
        }

        /// <summary>
        /// Writes one complete 21-byte WKB point at wkbOffset and advances it by 21. The caller
        /// must have sized wkb already; for example, offset 9 ends at 30.
        /// </summary>
        private static void ConvertEsriPointToWkb(ref IPoint pt, ref int wkbOffset, ref byte[] wkb)
        {
            // Nice and easy conversion
            wkb[wkbOffset] = WkbByteOrderByte;
            wkbOffset += 1;

            Buffer.BlockCopy(WkbGeomTypeBytesPoint, 0, wkb, wkbOffset, 4);

            wkbOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(pt.X), 0, wkb, wkbOffset, 8);
            wkbOffset += 8;
            Buffer.BlockCopy(BitConverter.GetBytes(pt.Y), 0, wkb, wkbOffset, 8);
            wkbOffset += 8;
        }

        /// <summary>
        /// Grows wkb by 9 plus 16 per point and appends one LineString at wkbOffset. Only X and Y
        /// are written, so Z and M values are dropped.
        /// </summary>
        private static void ConvertEsriPolylineToWkbLineString(ref IGeometry segment, ref int wkbOffset, ref byte[] wkb)
        {
            try
            {
                IPointCollection ptColl = (IPointCollection)segment;

                // Enlarge the wkb object
                int ptCount = ptColl.PointCount;

                Array.Resize(ref wkb, wkb.Length + (ptCount * 16 + 9));
                // 8 bytes for X + 8 for Y x point count + 4 for the point count + endianness and geometry type

                // Endianness (1)
                wkb[wkbOffset] = WkbByteOrderByte;
                wkbOffset += 1;

                // Geometry type (2)
                Buffer.BlockCopy(WkbGeomTypeBytesLinestring, 0, wkb, wkbOffset, 4);
                wkbOffset += 4;

                // Point count (3)
                Buffer.BlockCopy(BitConverter.GetBytes(ptCount), 0, wkb, wkbOffset, 4);
                wkbOffset += 4;

                // Path of points (4)
                ConvertEsriPointCollectionToWkb<IPointCollection>(ref ptColl, ref wkbOffset, ref wkb);
            }
            catch { throw; }
        }

        /// <summary>
        /// Grows wkb by 13 plus 16 per exterior point: order byte, type, ring count, the ring's
        /// point count, then the XY pairs. Each interior ring then adds 4 plus 16 per point. The
        /// ring count is interior rings + 1, so 2 holes give 3.
        /// </summary>
        private static void ConvertEsriPolygonToWkbPolygon(ref IPolygon4 polygon, ref IRing extRing, ref int wkbOffset, ref byte[] wkb)
        {
            IPointCollection extRingColl = (IPointCollection)extRing;

            // Enlarge the wkb object
            Array.Resize(ref wkb, wkb.Length + (extRingColl.PointCount * 16 + 13));
            // 16 bytes for XY pair x number of points + endianness and geometry type + ring count + first point count

            // Endianness (1)
            wkb[wkbOffset] = WkbByteOrderByte;
            wkbOffset += 1;

            // Geometry type (2)
            Buffer.BlockCopy(WkbGeomTypeBytesPolygon, 0, wkb, wkbOffset, 4);
            wkbOffset += 4;

            // Ring count (3)
            IGeometryCollection intRings = (IGeometryCollection)polygon.get_InteriorRingBag(extRing);
            int intRingCount = intRings.GeometryCount;

            Buffer.BlockCopy(BitConverter.GetBytes(intRingCount + 1), 0, wkb, wkbOffset, 4);
            wkbOffset += 4;

            // Exterior ring path of points (4)
            // Geometry count
            Buffer.BlockCopy(BitConverter.GetBytes(extRingColl.PointCount), 0, wkb, wkbOffset, 4);
            wkbOffset += 4;

            // Geometry
            ConvertEsriPointCollectionToWkb<IPointCollection>(ref extRingColl, ref wkbOffset, ref wkb);

            // Interior ring path of points (4+)
            int y;
            for (y = 0; y < intRingCount; y++)
            {
                IPointCollection intRingColl = (IPointCollection)intRings.get_Geometry(y);

                // Enlarge the wkb object
                Array.Resize(ref wkb, wkb.Length + (intRingColl.PointCount * 16 + 4));
                // 16 bytes for XY pair x number of points + 4 bytes for count

                // Geometry count
                Buffer.BlockCopy(BitConverter.GetBytes(intRingColl.PointCount), 0, wkb, wkbOffset, 4);
                wkbOffset += 4;

                // Geometry
                ConvertEsriPointCollectionToWkb<IPointCollection>(ref intRingColl, ref wkbOffset, ref wkb);
            }
        }

        /// <summary>Enumerates the vertices in a point collection and writes them to a WKB datastream</summary>
        private static void ConvertEsriPointCollectionToWkb<TPointCollection>(ref TPointCollection ptColl, ref int wkbOffset, ref byte[] wkb)
            where TPointCollection : IPointCollection
        {
            // QueryNext fills the same Point object each time and reports -1 as the vertex index
            // once past the end, which stops the loop. Each vertex writes 16 bytes, so the number
            // enumerated must match the PointCount the caller sized the array by.
            IEnumVertex ptEnum = ptColl.EnumVertices;
            Point pt = new PointClass();
            int iGeom = 0, iVert = 0;
            ptEnum.QueryNext(pt, out iGeom, out iVert);
            while (iVert != -1)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(pt.X), 0, wkb, wkbOffset, 8);
                wkbOffset += 8;
                Buffer.BlockCopy(BitConverter.GetBytes(pt.Y), 0, wkb, wkbOffset, 8);
                wkbOffset += 8;

                ptEnum.QueryNext(pt, out iGeom, out iVert);
            }
        }

        /// <summary>
        /// Prefers ITopologicalOperator4 and falls back to ITopologicalOperator3. Every caller in
        /// this class passes forceSimplify false, so Simplify runs only when the geometry is not
        /// already flagged simple.
        /// </summary>
        private static void GeneralizeSegments<TPolycurve>(bool forceSimplify, ref TPolycurve segments)
            where TPolycurve : IPolycurve
        {
            ITopologicalOperator4 topOp4 = segments as ITopologicalOperator4;
            ITopologicalOperator3 topOp3 = null;

            if (topOp4 != null)
            {
                if (forceSimplify)
                    topOp4.IsKnownSimple = false;

                if (!topOp4.IsSimple)
                    topOp4.Simplify();
            }
            else
            {
                topOp3 = segments as ITopologicalOperator3;

                if (topOp3 != null)
                {
                    if (forceSimplify)
                        topOp3.IsKnownSimple = false;

                    if (!topOp3.IsSimple)
                        topOp3.Simplify();
                }
            }

            // The WKB writers above record only vertices, so curved segments are densified into
            // straight ones, re-simplified, and snapped to the spatial reference grid.
            bool isNonlin = false;
            (segments as ISegmentCollection).HasNonLinearSegments(ref isNonlin);

            if (isNonlin)
            {
                segments.Densify(0.0, 0.0);

                if (topOp4 != null && !topOp4.IsSimple)
                    topOp4.Simplify();
                else if (topOp3 != null && !topOp3.IsSimple)
                    topOp3.Simplify();

                segments.SnapToSpatialReference();
            }
        }

        /// <summary>
        /// Parses the WKB with NetTopologySuite and writes it back out, giving SQL Server a fresh
        /// encoding of the same geometry; parse errors propagate.
        /// </summary>
        private static byte[] GetWkbfromWkb(byte[] wkb)
        {
            try
            {
                NetTopologySuite.IO.WKBReader reader = new NetTopologySuite.IO.WKBReader();
                NetTopologySuite.IO.WKBWriter writer = new NetTopologySuite.IO.WKBWriter();

                NetTopologySuite.Geometries.Geometry geom = reader.Read(wkb);

                return writer.Write(geom);
            }
            catch { throw; }
        }
    }
}
