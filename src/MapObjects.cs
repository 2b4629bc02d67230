/*
 * Converts viewer map objects into ArcObjects geometries and back. The point builders sit at the
 * bottom of everything else. Point, line and area converters stamp each result with the shared
 * VIEWER_CRS. GetMapObjectGeometry chooses among the converters and a screen-space symbol builder.
 * That builder anchors a pixel-offset outline at a vertex-averaged centroid, which is projected
 * into the display's reference. transformExtent goes the other way, turning a map envelope into
 * viewer Bounds by projecting its corners.
 */
using System;
namespace plugin_3dm_arcmap
{
    class MapObjects
    {
        // the CRS code that the viewer is using
        internal static String CRS = renvalio.mapping3d.sdk.viewer.Constants.CRS_WGS84;
        internal static int VIEWER_CRS_CODE = 4326;
        /// <summary>
        /// Starts null and is read again at every call, so each geometry built below carries
        /// whatever reference was assigned here before that call.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.ISpatialReference VIEWER_CRS = null;

        /// <summary>
        /// Builds a flat point with ZAware cleared, so any Z on the result is ignored by Z-aware
        /// operations.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IPoint createPoint2D(double x, double y, ESRI.ArcGIS.Geometry.ISpatialReference crs)
        {
            ESRI.ArcGIS.Geometry.IPoint geometry = new ESRI.ArcGIS.Geometry.PointClass();
            geometry.SpatialReference = crs;
            geometry.X = x;
            geometry.Y = y;
            (geometry as ESRI.ArcGIS.Geometry.IZAware).ZAware = false;
            return geometry;
        }

        /// <summary>
        /// Same as createPoint2D, but stores z and marks the point Z-aware.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IPoint createPoint3D(double x, double y, double z, ESRI.ArcGIS.Geometry.ISpatialReference crs)
        {
            ESRI.ArcGIS.Geometry.IPoint geometry = new ESRI.ArcGIS.Geometry.PointClass();
            geometry.SpatialReference = crs;
            geometry.X = x;
            geometry.Y = y;
            geometry.Z = z;
            (geometry as ESRI.ArcGIS.Geometry.IZAware).ZAware = true;
            return geometry;
        }

        /// <summary>
        /// Returns null for a null coordinate; otherwise the coordinate's own is3D flag picks the
        /// 2D or 3D builder.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IPoint createPoint(renvalio.mapping3d.sdk.viewer.Coordinate c, ESRI.ArcGIS.Geometry.ISpatialReference crs)
        {
            if (c == null)
                return null;
            if (c.is3D)
            {
                return createPoint3D(c.x, c.y, c.z, crs);
            }
            else
            {
                return createPoint2D(c.x, c.y, crs);
            }
        }

        /// <summary>
        /// Unlike createPoint, dimensionality follows the caller's hasZ and not the coordinate. A
        /// 2D coordinate in a Z-aware target gets z = 0, and a 3D coordinate (1, 2, 5) with hasZ
        /// false becomes the flat point (1, 2), dropping its z.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IPoint createPointZ(renvalio.mapping3d.sdk.viewer.Coordinate c, bool hasZ, ESRI.ArcGIS.Geometry.ISpatialReference crs)
        {
            if (c == null)
                return null;
            double z = c.is3D ? c.z : 0;
            if (hasZ)
            {
                return createPoint3D(c.x, c.y, z, crs);
            }
            else
            {
                return createPoint2D(c.x, c.y, crs);
            }
        }

        /// <summary>
        /// The coordinate's own crs field is not read; the point is always stamped with VIEWER_CRS.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IGeometry getPointGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, bool hasZ)
        {
            if (mapObject.spatialPoint == null)
                return null;
            return createPointZ(mapObject.spatialPoint, hasZ, VIEWER_CRS);
        }

        /// <summary>
        /// Each CoordinatePart becomes one path of a single polyline, with vertices in their
        /// original order. The collection and every path get the same reference and Z flag as their
        /// points, so all levels agree.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IGeometry getLineGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, bool hasZ, bool close)
        {
            if (mapObject.spatialLine == null)
                return null;
            ESRI.ArcGIS.Geometry.IGeometryCollection geometryCollection = new ESRI.ArcGIS.Geometry.PolylineClass();
            (geometryCollection as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = VIEWER_CRS;
            (geometryCollection as ESRI.ArcGIS.Geometry.IZAware).ZAware = hasZ;
            for (int n = 0; n < mapObject.spatialLine.parts.size(); n++)
            {
                renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.spatialLine.parts.get(n);
                ESRI.ArcGIS.Geometry.IPointCollection path = new ESRI.ArcGIS.Geometry.PathClass();
                (path as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = VIEWER_CRS;
                (path as ESRI.ArcGIS.Geometry.IZAware).ZAware = hasZ;
                for (int i = 0; i < part.points.size(); i++)
                {
                    ESRI.ArcGIS.Geometry.IPoint point = createPointZ(part.points.get(i), hasZ, VIEWER_CRS);
                    path.AddPoint(point, System.Type.Missing, System.Type.Missing);
                }
                if (close)
                {
                    // if not already closed, add the final point
                    renvalio.mapping3d.sdk.viewer.Coordinate p0 = part.points.get(0);
                    renvalio.mapping3d.sdk.viewer.Coordinate p1 = part.points.get(part.points.size() - 1);
                    // Closure is tested on x and y only. A part ending at (0,0,5) after starting
                    // at (0,0,0) counts as closed, and no point is added.
                    bool closed = (p0.x == p1.x && p0.y == p1.y);
                    if (!closed)
                    {
                        path.AddPoint(createPointZ(part.points.get(0), hasZ, VIEWER_CRS), System.Type.Missing, System.Type.Missing);
                    }
                }
                geometryCollection.AddGeometry(path as ESRI.ArcGIS.Geometry.IGeometry, System.Type.Missing, System.Type.Missing);
            }
            return geometryCollection as ESRI.ArcGIS.Geometry.IGeometry;
        }

        /// <summary>
        /// Each part becomes one ring of one polygon, vertices taken as given. Unlike
        /// getLineGeometry, no closing vertex is appended here.
        /// </summary>
        internal static ESRI.ArcGIS.Geometry.IGeometry getAreaGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, bool hasZ)
        {
            if (mapObject.spatialArea == null)
                return null;
            ESRI.ArcGIS.Geometry.IGeometryCollection geometryCollection = new ESRI.ArcGIS.Geometry.PolygonClass();
            (geometryCollection as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = VIEWER_CRS;
            (geometryCollection as ESRI.ArcGIS.Geometry.IZAware).ZAware = hasZ;
            for (int n = 0; n < mapObject.spatialArea.parts.size(); n++)
            {
                renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.spatialArea.parts.get(n);
                ESRI.ArcGIS.Geometry.IPointCollection ring = new ESRI.ArcGIS.Geometry.RingClass();
                (ring as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = VIEWER_CRS;
                (ring as ESRI.ArcGIS.Geometry.IZAware).ZAware = hasZ;
                for (int i = 0; i < part.points.size(); i++)
                {
                    ESRI.ArcGIS.Geometry.IPoint point = createPointZ(part.points.get(i), hasZ, VIEWER_CRS);
                    ring.AddPoint(point, System.Type.Missing, System.Type.Missing);
                }
                geometryCollection.AddGeometry(ring as ESRI.ArcGIS.Geometry.IGeometry, System.Type.Missing, System.Type.Missing);
            }
            return geometryCollection as ESRI.ArcGIS.Geometry.IGeometry;
        }

        /// <summary>
        /// Plain vertex average, not an area centroid, so a ring that repeats its first vertex at
        /// the end weights that vertex twice. 2D vertices add nothing to the z sum but still count
        /// in num. For a 3D vertex (0,0,10) and a 2D vertex (2,2), the result is (1,1,5). Returns
        /// null when the path has no vertices, and uses the path's crs.
        /// </summary>
        public static renvalio.mapping3d.sdk.viewer.Coordinate GetPathCentroid(renvalio.mapping3d.sdk.viewer.CoordinatePath path)
        {
            double cx = 0, cy = 0, cz = 0;
            int num = 0;
            bool is3D = false;
            foreach (renvalio.mapping3d.sdk.viewer.CoordinatePart part in path.parts.toArray())
            {
                foreach (renvalio.mapping3d.sdk.viewer.Coordinate p in part.points.toArray())
                {
                    cx += p.x;
                    cy += p.y;
                    if (p.is3D) cz += p.z;
                    is3D |= p.is3D;
                    num++;
                }
            }
            if (num == 0)
                return null;
            // The result is marked 3D when any vertex is 3D, even when the z values average to 0.
            return new renvalio.mapping3d.sdk.viewer.Coordinate(path.crs, cx / num, cy / num, cz / num, is3D);
        }

        /// <summary>
        /// Priority is point, then line, then area. A point is returned as the same Coordinate
        /// object held by mapObject. With no geometry at all, the result is null.
        /// </summary>
        public static renvalio.mapping3d.sdk.viewer.Coordinate GetMapObjectCentroid(renvalio.mapping3d.sdk.viewer.MapObject mapObject)
        {
            if (mapObject.spatialPoint != null)
                return mapObject.spatialPoint;
            if (mapObject.spatialLine != null)
                return GetPathCentroid(mapObject.spatialLine);
            if (mapObject.spatialArea != null)
                return GetPathCentroid(mapObject.spatialArea);
            return null;
        }

        /// <summary>
        /// Only x and y of the centroid are used. They are read in VIEWER_CRS and then projected
        /// into the display's reference, so the origin lands in the same space as the symbol rings.
        /// </summary>
        public static ESRI.ArcGIS.Geometry.IPoint GetSymbolPathOrigin(renvalio.mapping3d.sdk.viewer.MapObject mapObject, ESRI.ArcGIS.Display.IDisplay display)
        {
            renvalio.mapping3d.sdk.viewer.Coordinate center = GetMapObjectCentroid(mapObject);
            ESRI.ArcGIS.Geometry.IPoint origin = new ESRI.ArcGIS.Geometry.PointClass();
            origin.SpatialReference = VIEWER_CRS;
            origin.X = center.x;
            origin.Y = center.y;
            origin.Project(display.DisplayTransformation.SpatialReference);
            return origin;
        }

        /// <summary>
        /// symbolPath vertices are device-pixel offsets from the origin's pixel position. They are
        /// truncated to int and mapped back to map coordinates, so the outline keeps its screen
        /// size at any scale. With the origin at pixel (100,50), an offset of (3.7,-2) maps from
        /// pixel (103,48).
        /// </summary>
        public static ESRI.ArcGIS.Geometry.IGeometry GetSymbolPathGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, ESRI.ArcGIS.Display.IDisplay display)
        {
            int ox, oy;
            display.DisplayTransformation.FromMapPoint(GetSymbolPathOrigin(mapObject, display), out ox, out oy);
            ESRI.ArcGIS.Geometry.IGeometryCollection geometryCollection = new ESRI.ArcGIS.Geometry.PolygonClass();
            (geometryCollection as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = display.DisplayTransformation.SpatialReference;
            for (int n = 0; n < mapObject.symbolPath.parts.size(); n++)
            {
                renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.symbolPath.parts.get(n);
                ESRI.ArcGIS.Geometry.IPointCollection ring = new ESRI.ArcGIS.Geometry.RingClass();
                (ring as ESRI.ArcGIS.Geometry.IGeometry).SpatialReference = display.DisplayTransformation.SpatialReference;
                for (int i = 0; i < part.points.size(); i++)
                {
                    renvalio.mapping3d.sdk.viewer.Coordinate p = part.points.get(i);
                    ESRI.ArcGIS.Geometry.IPoint point = display.DisplayTransformation.ToMapPoint(ox + (int)p.x, oy + (int)p.y);
                    ring.AddPoint(point, System.Type.Missing, System.Type.Missing);
                }
                // Only parts of exactly two points get the extra vertex, one pixel right of the
                // first point. Parts of any other size are left as they are.
                if (part.points.size() == 2)
                {
                    // a ring of two points is not drawn, so add a third point next to the first
                    renvalio.mapping3d.sdk.viewer.Coordinate p = part.points.get(0);
                    ESRI.ArcGIS.Geometry.IPoint point = display.DisplayTransformation.ToMapPoint(ox + (int)p.x + 1, oy + (int)p.y);
                    ring.AddPoint(point, System.Type.Missing, System.Type.Missing);
                }
                geometryCollection.AddGeometry(ring as ESRI.ArcGIS.Geometry.IGeometry, System.Type.Missing, System.Type.Missing);
            }
            return geometryCollection as ESRI.ArcGIS.Geometry.IGeometry;
        }

        /// <summary>
        /// A symbol path is considered only for point objects, and it replaces the point outright.
        /// Every geometry here is built without Z, and lines are left unclosed. When no point, line
        /// or area is set, the result is null.
        /// </summary>
        public static ESRI.ArcGIS.Geometry.IGeometry GetMapObjectGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, ESRI.ArcGIS.Display.IDisplay display)
        {
            if (mapObject.spatialPoint != null)
            {
                if (mapObject.symbolPath != null)
                {
                    return GetSymbolPathGeometry(mapObject, display);
                }
                return getPointGeometry(mapObject, false);
            }
            if (mapObject.spatialLine != null)
            {
                return getLineGeometry(mapObject, false, false);
            }
            if (mapObject.spatialArea != null)
            {
                return getAreaGeometry(mapObject, false);
            }
            return null;
        }

        /// <summary>
        /// Each corner is projected on its own, because a projected rectangle need not stay
        /// axis-aligned. All four corners are then fed to the Bounds. The result is null when the
        /// envelope has no spatial reference, or when any corner comes back empty after projection.
        /// The Bounds is labelled with the target's FactoryCode as a string.
        /// </summary>
        public static  renvalio.mapping3d.sdk.viewer.Bounds transformExtent(ESRI.ArcGIS.Geometry.IEnvelope mapExtent, ESRI.ArcGIS.Geometry.ISpatialReference crs)
        {
            ESRI.ArcGIS.Geometry.ISpatialReference mapCRS = mapExtent.SpatialReference;
            if (mapCRS == null) return null;
            ESRI.ArcGIS.Geometry.IPoint p1 = createPoint2D(mapExtent.XMin, mapExtent.YMin, mapCRS);
            p1.Project(crs);
            if (p1.IsEmpty) return null;
            ESRI.ArcGIS.Geometry.IPoint p2 = createPoint2D(mapExtent.XMax, mapExtent.YMin, mapCRS);
            p2.Project(crs);
            if (p2.IsEmpty) return null;
            ESRI.ArcGIS.Geometry.IPoint p3 = createPoint2D(mapExtent.XMin, mapExtent.YMax, mapCRS);
            p3.Project(crs);
            if (p3.IsEmpty) return null;
            ESRI.ArcGIS.Geometry.IPoint p4 = createPoint2D(mapExtent.XMax, mapExtent.YMax, mapCRS);
            p4.Project(crs);
            if (p4.IsEmpty) return null;
            renvalio.mapping3d.sdk.viewer.Bounds extent = new renvalio.mapping3d.sdk.viewer.Bounds(crs.FactoryCode + "");
            extent.addXY(p1.X, p1.Y);
            extent.addXY(p2.X, p2.Y);
            extent.addXY(p3.X, p3.Y);
            extent.addXY(p4.X, p4.Y);
            return extent;
        }
    }
}
