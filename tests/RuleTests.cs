/*
 * Tests the MapObjects conversions and the configuration reader directly, without a viewer signal.
 * Each test builds its input by hand and checks exact numbers. The cases are a centroid, a closed
 * line, a projected extent, and the key/value pairs read from the ini file.
 */
using System;
using System.IO;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace plugin_3dm_arcmap.tests
{
  /// <summary>The rules the jobs rest on: MapObjects' conversions and the configuration file.</summary>
  public class RuleTests
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so the viewer CRS is set before every test even
    /// if no plugin has been started.
    /// </summary>
    public RuleTests() { MapObjects.VIEWER_CRS = AddInRun.WGS84; }

    /// <summary>A plain average of the vertices; 2D ones add no z but count; an empty path has none.</summary>
    [Fact]
    public void ThePathCentroidAveragesAllVertices()
    {
      CoordinatePath path = AddInRun.Path4326(0, 0, 2, 0);
      path.parts.add(new CoordinatePart());
      path.parts.get(1).points.add(Coordinate.fromXYZ("4326", 4, 6, 9));
      // Three vertices, (0,0), (2,0) and (4,6,9), give x = 6/3 = 2, y = 6/3 = 2 and z = 9/3 = 3.
      // The one 3D vertex makes the result 3D.
      Coordinate centroid = MapObjects.GetPathCentroid(path);
      Assert.Equal(new[] { 2.0, 2.0, 3.0 }, new[] { centroid.x, centroid.y, centroid.z });
      Assert.True(centroid.is3D);

      Assert.Null(MapObjects.GetPathCentroid(new CoordinatePath()));
    }

    [Fact]
    public void AClosedLineGetsItsFirstPointOnceAtTheEnd()
    {
      MapObject mapObject = new MapObject();
      mapObject.spatialLine = AddInRun.Path4326(0, 0, 1, 0, 1, 1);
      mapObject.spatialLine.parts.add(AddInRun.Path4326(0, 0, 1, 0, 0, 0).parts.get(0));
      // The call is expected to close each part. The open part (0,0), (1,0), (1,1) gains (0,0) as
      // a fourth point. The part that already ends at its start keeps its three points.
      IGeometryCollection line = (IGeometryCollection)MapObjects.getLineGeometry(mapObject, false, true);
      IPointCollection open = (IPointCollection)line.get_Geometry(0);
      Assert.Equal(4, open.PointCount);
      Assert.Equal(new[] { 0.0, 0.0 }, new[] { open.get_Point(3).X, open.get_Point(3).Y });
      Assert.Equal(3, ((IPointCollection)line.get_Geometry(1)).PointCount);
    }

    /// <summary>West of UTM's central meridian the upper left corner lies furthest west: all four corners count.</summary>
    [Fact]
    public void TransformExtentBoundsAllFourCorners()
    {
      IEnvelope extent = new EnvelopeClass();
      extent.PutCoords(400000, 5600000, 450000, 5700000);
      // An extent with no spatial reference cannot be projected, and null is expected.
      Assert.Null(MapObjects.transformExtent(extent, AddInRun.WGS84));

      extent.SpatialReference = AddInRun.UTM31;
      Bounds bounds = MapObjects.transformExtent(extent, AddInRun.WGS84);
      // The extent lies west of easting 500000, the central meridian at 3°E. A fixed easting there
      // falls further west as latitude rises, so the upper left corner gives minX. The lower right
      // corner, at the lowest latitude, gives maxX.
      IPoint upperLeft = AddInRun.Project(400000, 5700000, AddInRun.UTM31, AddInRun.WGS84);
      IPoint lowerLeft = AddInRun.Project(400000, 5600000, AddInRun.UTM31, AddInRun.WGS84);
      IPoint lowerRight = AddInRun.Project(450000, 5600000, AddInRun.UTM31, AddInRun.WGS84);
      Assert.Equal("4326", bounds.crs);
      Assert.Equal(upperLeft.X, bounds.minX, 9);
      Assert.True(bounds.minX < lowerLeft.X);
      Assert.Equal(lowerLeft.Y, bounds.minY, 9);
      Assert.Equal(lowerRight.X, bounds.maxX, 9);
    }

    /// <summary>Keys and values are trimmed; lines without a key before '=' are skipped; the later value wins.</summary>
    [Fact]
    public void TheConfigurationFileIsReadAsTrimmedKeyValueLines()
    {
      using (AddInRun run = new AddInRun())
      {
        // Before the file exists, an empty map is expected.
        Assert.Empty(PluginArcMap.INSTANCE.readConfigurationFile().listKeys().toArray());
        File.WriteAllLines("C:\\plugins\\plugin_arcmap.ini", new[] { " a = 1 ", "no pair", "=2", "b=x=y", "a=3" });
        try
        {
          AMap<String> config = PluginArcMap.INSTANCE.readConfigurationFile();
          // "no pair" has no '=' and "=2" has an empty key, so both are skipped. The value is
          // split at the first '='. Key order is the order in which keys were first set, so "a"
          // stays first even after "a=3".
          Assert.Equal(new[] { "a", "b" }, config.listKeys().toArray());
          Assert.Equal("3", config.get("a"));
          Assert.Equal("x=y", config.get("b"));
        }
        finally
        {
          File.Delete("C:\\plugins\\plugin_arcmap.ini");
        }
      }
    }
  }
}
