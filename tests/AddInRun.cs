using System;
using System.IO;
using System.Threading;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_3dm_arcmap.tests
{
  /// <summary>
  /// The add-in as ArcMap runs it: a stand-in ArcMap with a map in WGS 84 / UTM zone 31N (800 x 600
  /// pixels around 3°E 51°N), the viewer stand-in installed, the add-in loaded from its manifest.
  /// </summary>
  sealed class AddInRun : IDisposable
  {
    internal static readonly ISpatialReference UTM31 = new SpatialReferenceEnvironmentClass().CreateSpatialReference(32631);
    internal static readonly ISpatialReference WGS84 = new SpatialReferenceEnvironmentClass().CreateSpatialReference(4326);
    internal static readonly String AppStateFile;

    internal readonly Viewer3DM viewer = new Viewer3DM();
    internal readonly MapClass map = new MapClass(UTM31, 800, 600);
    internal readonly ArcMapApplication arcMap;

    static AddInRun()
    {
      // ApplicationData, under Mono, follows XDG_CONFIG_HOME: keep the tests' app state apart.
      String appData = Path.Combine(Path.GetTempPath(), "plugin_3dm_arcmap_tests");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
      AppStateFile = Path.Combine(appData, "RenvaLio", "arcmap_3dmc_app_state.ini");
      if (File.Exists(AppStateFile)) File.Delete(AppStateFile);
    }

    internal AddInRun()
    {
      Viewer3DM.Installed = viewer;
      IEnvelope extent = new EnvelopeClass();
      extent.PutCoords(495000, 5648000, 505000, 5655500);
      map.Extent = extent;
      arcMap = new ArcMapApplication(map);
      arcMap.LoadAddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.esaddinx"));
    }

    public void Dispose() { arcMap.Shutdown(); }

    internal ICommandItem Command(String name) { return arcMap.Document.CommandBars.Find("plugin_3dm_arcmap_" + name); }

    /// <summary>Waits out the fetches that the start and the first draw set going.</summary>
    internal void Settle()
    {
      arcMap.Draw();
      Thread.Sleep(1000);
    }

    internal static void WaitFor(Func<bool> condition)
    {
      for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
      Assert.True(condition());
    }

    internal static IPoint Project(double x, double y, ISpatialReference from, ISpatialReference to)
    {
      IPoint p = MapObjects.createPoint2D(x, y, from);
      p.Project(to);
      return p;
    }

    internal static CoordinatePath Path4326(params double[] xy)
    {
      CoordinatePart part = new CoordinatePart();
      for (int i = 0; i < xy.Length; i += 2) part.points.add(Coordinate.fromXY("4326", xy[i], xy[i + 1]));
      CoordinatePath path = new CoordinatePath();
      path.parts.add(part);
      return path;
    }

    /// <summary>A square of 0.001 degrees with its lower left corner at the point.</summary>
    internal static MapObject Area(String id, double lon, double lat)
    {
      MapObject o = new MapObject();
      o.objectId = id;
      o.spatialArea = Path4326(lon, lat, lon + 0.001, lat, lon + 0.001, lat + 0.001, lon, lat + 0.001);
      o.color = Color.fromRGBA(255, 0, 0, 255);
      o.fillColor = Color.fromRGBA(255, 0, 0, 128);
      o.lineWidth = 2;
      return o;
    }
  }
}
