// The example: the host's part of a run. A stand-in ArcMap with a map in WGS 84 / UTM zone 31N and a
// viewer stand-in holding footprints inside and outside the view; the add-in is loaded from its
// manifest, the map is drawn until the footprints arrive, and what was drawn is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;

static class Program
{
  static MapObject Footprint(String id, double lon, double lat)
  {
    CoordinatePart ring = new CoordinatePart();
    foreach (double[] corner in new[] { new[] { 0.0, 0.0 }, new[] { 0.001, 0.0 }, new[] { 0.001, 0.001 }, new[] { 0.0, 0.001 } })
      ring.points.add(Coordinate.fromXY("4326", lon + corner[0], lat + corner[1]));
    MapObject footprint = new MapObject();
    footprint.objectId = id;
    footprint.spatialArea = new CoordinatePath();
    footprint.spatialArea.parts.add(ring);
    footprint.color = Color.fromRGBA(255, 0, 0, 255);
    return footprint;
  }

  static int Main()
  {
    Viewer3DM.Installed = new Viewer3DM();
    Viewer3DM.Installed.footprints.add(Footprint("inside-1", 3.01, 51.02));
    Viewer3DM.Installed.footprints.add(Footprint("inside-2", 3.05, 51.03));
    Viewer3DM.Installed.footprints.add(Footprint("outside", 4.5, 52.0));

    MapClass map = new MapClass(new SpatialReferenceEnvironmentClass().CreateSpatialReference(32631), 800, 600);
    IEnvelope extent = new EnvelopeClass();
    extent.PutCoords(495000, 5648000, 505000, 5655500);
    map.Extent = extent;

    ArcMapApplication arcMap = new ArcMapApplication(map);
    arcMap.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.esaddinx"));
    arcMap.Draw();
    for (int i = 0; i < 100 && map.Drawn.Count == 0; i++) Thread.Sleep(100);

    Console.WriteLine("Drawn on the map: " + map.Drawn.Count + " footprints");
    foreach (KeyValuePair<ISymbol, IGeometry> drawn in map.Drawn)
    {
      IPointCollection ring = (IPointCollection)((IGeometryCollection)drawn.Value).get_Geometry(0);
      Console.Write(drawn.Value.GeometryType + " in EPSG " + drawn.Value.SpatialReference.FactoryCode + ":");
      for (int i = 0; i < ring.PointCount; i++) Console.Write(" (" + Math.Round(ring.get_Point(i).X) + ", " + Math.Round(ring.get_Point(i).Y) + ")");
      Console.WriteLine();
    }
    arcMap.Shutdown();
    return map.Drawn.Count == 2 ? 0 : 1;
  }
}
