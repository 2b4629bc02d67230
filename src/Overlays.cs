/*
 * Turns the features currently selected in an ArcMap map into viewer overlay objects.
 * doAddOverlays walks the selection and hands each feature to createMapObjects. That method checks
 * the geometry type, builds MapObjects styled with the shared static colours and width, and uses
 * pointListToPart to copy vertex lists. Coordinates stay in each feature's own CRS, identified by
 * its factory code. The collected objects go to the viewer in one call, and the map selection is
 * cleared afterwards.
 */
using System;
namespace plugin_3dm_arcmap
{
    class Overlays
    {
        /// <summary>
        /// Opaque blue outline. FILL_COLOR is the same blue with alpha 128 of 255, so fills are
        /// half transparent. These three styles are shared by every overlay object.
        /// </summary>
        static renvalio.mapping3d.sdk.viewer.Color COLOR = renvalio.mapping3d.sdk.viewer.Color.fromRGBA(0, 0, 255, 255);
        static renvalio.mapping3d.sdk.viewer.Color FILL_COLOR = renvalio.mapping3d.sdk.viewer.Color.fromRGBA(0, 0, 255, 128);
        static double LINE_WIDTH = 1;

        /// <summary>
        /// Copies each vertex in order into a new part. Z is read only when hasZ is set; otherwise
        /// fromXY is used and any Z is dropped. Every coordinate and the part itself carry the same
        /// crs string.
        /// </summary>
        static renvalio.mapping3d.sdk.viewer.CoordinatePart pointListToPart(String crs, ESRI.ArcGIS.Geometry.IPointCollection pointList, bool hasZ)
        {
            renvalio.mapping3d.sdk.viewer.CoordinatePart part = new renvalio.mapping3d.sdk.viewer.CoordinatePart();
            part.crs = crs;
            for (int i = 0; i < pointList.PointCount; i++)
            {
                ESRI.ArcGIS.Geometry.IPoint p = pointList.get_Point(i);
                renvalio.mapping3d.sdk.viewer.Coordinate c;
                if (hasZ)
                    c = renvalio.mapping3d.sdk.viewer.Coordinate.fromXYZ(crs, p.X, p.Y, p.Z);
                else
                    c = renvalio.mapping3d.sdk.viewer.Coordinate.fromXY(crs, p.X, p.Y);
                part.points.add(c);
            }
            return part;
        }

        /// <summary>
        /// Appends zero or more objects to mapObjects. Features with no shape, or with no spatial
        /// reference, are logged and skipped. Object ids have the form layer#OID, for example
        /// "Roads#17", and each multipoint member adds its index, as in "Wells#5#0".
        /// </summary>
        static void createMapObjects(ESRI.ArcGIS.Geodatabase.IFeature feature, String layerName, renvalio.mapping3d.sdk.viewer.AList<renvalio.mapping3d.sdk.viewer.MapObject> mapObjects)
        {
            ESRI.ArcGIS.Geometry.IGeometry shape = feature.Shape;
            if (shape == null)
            {
                com.nordenia.tool.message.Message.WriteLine("Feature has no geometry");
                return;
            }
            ESRI.ArcGIS.Geometry.ISpatialReference spatialRef = shape.SpatialReference;
            if (spatialRef == null)
            {
                com.nordenia.tool.message.Message.WriteLine("Feature has no spatial reference");
                return;
            }
            String crs = spatialRef.FactoryCode + "";
            bool hasZ = false;
            // Shapes that do not implement IZAware are treated as 2D.
            if (shape is ESRI.ArcGIS.Geometry.IZAware) hasZ = (shape as ESRI.ArcGIS.Geometry.IZAware).ZAware;
            String objectId = layerName + "#" + feature.OID;
            // Both the type code and the interface are checked before the cast, so a shape
            // reporting polygon but lacking IGeometryCollection falls through to the later
            // branches.
            if ((shape.GeometryType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon) && (shape is ESRI.ArcGIS.Geometry.IGeometryCollection))
            {
                ESRI.ArcGIS.Geometry.IGeometryCollection polygon = shape as ESRI.ArcGIS.Geometry.IGeometryCollection;
                com.nordenia.tool.message.Message.WriteLine("Found polygon (CRS " + crs + ")");
                // Every ring of the polygon becomes its own part of one area object, in ring
                // order.
                renvalio.mapping3d.sdk.viewer.CoordinatePath path = new renvalio.mapping3d.sdk.viewer.CoordinatePath();
                path.crs = crs;
                for (int n = 0; n < polygon.GeometryCount; n++)
                {
                    ESRI.ArcGIS.Geometry.IPointCollection pointList = polygon.get_Geometry(n) as ESRI.ArcGIS.Geometry.IPointCollection;
                    renvalio.mapping3d.sdk.viewer.CoordinatePart part = pointListToPart(crs, pointList, hasZ);
                    if (part != null)
                        path.parts.add(part);
                }
                renvalio.mapping3d.sdk.viewer.MapObject mapObject = new renvalio.mapping3d.sdk.viewer.MapObject();
                mapObject.spatialArea = path;
                mapObject.color = COLOR;
                mapObject.fillColor = FILL_COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else if ((shape.GeometryType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolyline) && (shape is ESRI.ArcGIS.Geometry.IGeometryCollection))
            {
                ESRI.ArcGIS.Geometry.IGeometryCollection polyline = shape as ESRI.ArcGIS.Geometry.IGeometryCollection;
                com.nordenia.tool.message.Message.WriteLine("Found polyline (CRS " + crs + ")");
                renvalio.mapping3d.sdk.viewer.CoordinatePath path = new renvalio.mapping3d.sdk.viewer.CoordinatePath();
                path.crs = crs;
                for (int n = 0; n < polyline.GeometryCount; n++)
                {
                    ESRI.ArcGIS.Geometry.IPointCollection pointList = polyline.get_Geometry(n) as ESRI.ArcGIS.Geometry.IPointCollection;
                    renvalio.mapping3d.sdk.viewer.CoordinatePart part = pointListToPart(crs, pointList, hasZ);
                    if (part != null) path.parts.add(part);
                }
                // Lines get outline colour and width but no fill colour.
                renvalio.mapping3d.sdk.viewer.MapObject mapObject = new renvalio.mapping3d.sdk.viewer.MapObject();
                mapObject.spatialLine = path;
                mapObject.color = COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else if ((shape.GeometryType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint) && (shape is ESRI.ArcGIS.Geometry.IPoint))
            {
                ESRI.ArcGIS.Geometry.IPoint point = (ESRI.ArcGIS.Geometry.IPoint)shape;
                com.nordenia.tool.message.Message.WriteLine("Found point (CRS " + crs + ")");
                renvalio.mapping3d.sdk.viewer.MapObject mapObject = new renvalio.mapping3d.sdk.viewer.MapObject();
                if (hasZ)
                    mapObject.spatialPoint = renvalio.mapping3d.sdk.viewer.Coordinate.fromXYZ(crs, point.X, point.Y, point.Z);
                else
                    mapObject.spatialPoint = renvalio.mapping3d.sdk.viewer.Coordinate.fromXY(crs, point.X, point.Y);
                mapObject.color = COLOR;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            }
            else if ((shape is ESRI.ArcGIS.Geometry.Multipoint))
            {
                ESRI.ArcGIS.Geometry.Multipoint multipoint = (ESRI.ArcGIS.Geometry.Multipoint)shape;
                com.nordenia.tool.message.Message.WriteLine("Found multipoint (CRS " + crs + ")");
                for (int n = 0; n < ((ESRI.ArcGIS.Geometry.IPointCollection)multipoint).PointCount; n++)
                {
                    ESRI.ArcGIS.Geometry.IPoint point = ((ESRI.ArcGIS.Geometry.IPointCollection)multipoint).get_Point(n);
                    renvalio.mapping3d.sdk.viewer.MapObject mapObject = new renvalio.mapping3d.sdk.viewer.MapObject();
                    if (hasZ)
                        mapObject.spatialPoint = renvalio.mapping3d.sdk.viewer.Coordinate.fromXYZ(crs, point.X, point.Y, point.Z);
                    else
                        mapObject.spatialPoint = renvalio.mapping3d.sdk.viewer.Coordinate.fromXY(crs, point.X, point.Y);
                    mapObject.color = COLOR;
                    mapObject.objectId = objectId + "#" + n;
                    mapObjects.add(mapObject);
                }
            }
            else com.nordenia.tool.message.Message.WriteLine("Feature not added as overlay, the geometry class is: " + shape.GetType().Name);
        }

        /// <summary>
        /// Any exception is logged and swallowed. If one is thrown partway through, nothing is sent
        /// to the viewer and the selection is left as it was.
        /// </summary>
        internal static void doAddOverlays(ESRI.ArcGIS.Carto.IMap mapView, renvalio.mapping3d.sdk.viewer.Viewer3DM viewer)
        {
            try
            {
                com.nordenia.tool.message.Message.WriteLine("Adding the selected features as overlays");
                renvalio.mapping3d.sdk.viewer.AList<renvalio.mapping3d.sdk.viewer.MapObject> mapObjects = new renvalio.mapping3d.sdk.viewer.AList<renvalio.mapping3d.sdk.viewer.MapObject>(renvalio.mapping3d.sdk.viewer.MapObject.TYPE);
                ESRI.ArcGIS.Geodatabase.IEnumFeature selection = mapView.FeatureSelection as ESRI.ArcGIS.Geodatabase.IEnumFeature;
                // Rewinds the enumerator so Next starts from the first selected feature.
                selection.Reset();
                ESRI.ArcGIS.Geodatabase.IFeature feature = selection.Next();
                while (feature != null)
                {
                    // The layer name comes from the feature class's dataset, so features from the
                    // same class share the id prefix.
                    String layerName = (feature.Class as ESRI.ArcGIS.Geodatabase.IDataset).Name;
                    com.nordenia.tool.message.Message.WriteLine("Adding selected feature " + feature.OID + " of '" + layerName + "'");
                    createMapObjects(feature, layerName, mapObjects);
                    feature = selection.Next();
                }
                com.nordenia.tool.message.Message.WriteLine("Created " + mapObjects.size() + " map objects");
                // An empty result clears the viewer's overlays instead of sending an empty list.
                if (mapObjects.size() > 0)
                    viewer.addOverlayObjects(mapObjects);
                else
                    viewer.clearOverlayObjects();
                // Cleared only after the viewer call returns, so the same features are not picked
                // up again by the next run.
                mapView.ClearSelection();
            }
            catch (Exception e)
            {
                com.nordenia.tool.message.Message.WriteLine("Error while adding overlays: " + e);
            }
        }
    }
}
