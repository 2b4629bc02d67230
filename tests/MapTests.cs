/*
 * Tests the add-in's start and its drawing of the viewer's layers: footprints, fields of view,
 * measurement and globals. They also cover the show and restart buttons. Most tests call Settle
 * first, so the fetches from the start and the first draw are done. They then change what the
 * viewer holds, send the matching signal, and wait on map.Drawn, the list of symbol and geometry
 * pairs drawn. map.DrawCount checks that nothing draws after shutdown.
 */
using System;
using System.Linq;
using System.Threading;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace plugin_3dm_arcmap.tests
{
  /// <summary>The start, the viewer's layers on the map and the buttons that steer them.</summary>
  public class MapTests
  {
    [Fact]
    public void StartsFromTheManifestAndStopsItsTimerOnShutdown()
    {
      // There is no using block here, because the run is disposed in the middle of the test and
      // then checked afterwards.
      AddInRun run = new AddInRun();
      PluginArcMap plugin = PluginArcMap.INSTANCE;
      Assert.NotNull(plugin);
      Assert.True(plugin.isReady());
      Assert.Same(run.viewer, plugin.getViewer());
      // The app state is null because no state file exists: the AddInRun static constructor
      // deletes it, and the test that writes it deletes it again.
      Assert.Null(run.viewer.appState);
      // The start is expected to set the viewer CRS to WGS 84. RuleTests also sets this in its
      // constructor.
      Assert.Equal(4326, MapObjects.VIEWER_CRS.FactoryCode);
      Assert.Same(run.map, plugin.getMap());

      run.Settle();
      run.viewer.globals.add(AddInRun.Area("g", 3.01, 51.02));
      run.viewer.signal("onGlobalsChanged", null);
      AddInRun.WaitFor(() => run.map.Drawn.Count == 1);

      // After shutdown, a signal and a one-second wait must not add a draw. That shows the timer
      // no longer fetches or redraws.
      run.Dispose();
      int draws = run.map.DrawCount;
      run.viewer.globals.add(AddInRun.Area("h", 3.02, 51.02));
      run.viewer.signal("onGlobalsChanged", null);
      Thread.Sleep(1000);
      Assert.Equal(draws, run.map.DrawCount);
    }

    [Fact]
    public void DrawsTheFootprintsOfTheVisibleExtent()
    {
      using (AddInRun run = new AddInRun())
      {
        run.viewer.footprints.add(AddInRun.Area("inside", 3.01, 51.02));
        // The square at 4.5°E 52°N lies well outside the extent (about 2.93–3.07°E,
        // 50.98–51.05°N). getFootprints2D does not return it, so exactly one footprint is drawn.
        run.viewer.footprints.add(AddInRun.Area("outside", 4.5, 52.0));
        run.arcMap.Draw();
        AddInRun.WaitFor(() => run.map.Drawn.Count > 0);

        IGeometry drawn = run.map.Drawn.Single().Value;
        Assert.Equal(esriGeometryType.esriGeometryPolygon, drawn.GeometryType);
        Assert.Equal(32631, drawn.SpatialReference.FactoryCode);
        // The first point of the ring is Area's lower left corner, which should be the projected
        // (3.01, 51.02).
        IPoint corner = ((IPointCollection)((IGeometryCollection)drawn).get_Geometry(0)).get_Point(0);
        IPoint expected = AddInRun.Project(3.01, 51.02, AddInRun.WGS84, AddInRun.UTM31);
        Assert.Equal(expected.X, corner.X, 3);
        Assert.Equal(expected.Y, corner.Y, 3);
      }
    }

    [Fact]
    public void DrawsFieldsOfViewAfterTheirSignal()
    {
      using (AddInRun run = new AddInRun())
      {
        run.Settle();
        run.viewer.fieldOfViews.add(AddInRun.Area("fov", 3.01, 51.02));
        run.viewer.signal("onFieldOfViewsChanged", null);
        AddInRun.WaitFor(() => run.map.Drawn.Count == 1);

        SimpleFillSymbolClass symbol = (SimpleFillSymbolClass)run.map.Drawn[0].Key;
        // The symbol should come from the map object's colors and width. The fill alpha of 128
        // shows up as Transparency 128, and lineWidth 2 shows up as an outline width of 2.
        Assert.Equal(128, symbol.Color.Transparency);
        Assert.Equal(2, symbol.Outline.Width);
      }
    }

    [Fact]
    public void DrawsTheMeasurementAfterItsSignal()
    {
      using (AddInRun run = new AddInRun())
      {
        run.Settle();
        MeasureState state = new MeasureState();
        MapObject line = new MapObject();
        line.spatialLine = AddInRun.Path4326(3.01, 51.02, 3.02, 51.03);
        state.mapObjects.add(line);
        run.viewer.measureState = state;
        run.viewer.signal("onMeasureStateChanged", null);
        AddInRun.WaitFor(() => run.map.Drawn.Count == 1);

        IGeometry drawn = run.map.Drawn[0].Value;
        Assert.Equal(esriGeometryType.esriGeometryPolyline, drawn.GeometryType);
        Assert.Equal(2, ((IPointCollection)((IGeometryCollection)drawn).get_Geometry(0)).PointCount);
      }
    }

    /// <summary>A global with a symbol path is drawn as that path in pixels around its point; one without, as a marker.</summary>
    [Fact]
    public void DrawsTheGlobalsAfterTheirSignal()
    {
      using (AddInRun run = new AddInRun())
      {
        run.Settle();
        MapObject symbol = new MapObject();
        symbol.spatialPoint = Coordinate.fromXY("4326", 3.0, 51.0);
        symbol.symbolPath = new CoordinatePath();
        // The symbol path runs from −5 to +5 along x. These are offsets in pixels, not degrees,
        // around the global's point.
        symbol.symbolPath.parts.add(AddInRun.Path4326(-5, 0, 5, 0).parts.get(0));
        MapObject marker = new MapObject();
        marker.spatialPoint = Coordinate.fromXY("4326", 3.01, 51.02);
        run.viewer.globals.add(symbol);
        run.viewer.globals.add(marker);
        run.viewer.signal("onGlobalsChanged", null);
        AddInRun.WaitFor(() => run.map.Drawn.Count == 2);

        IPointCollection ring = (IPointCollection)((IGeometryCollection)run.map.Drawn[0].Value).get_Geometry(0);
        Assert.Equal(3, ring.PointCount);
        IDisplayTransformation transformation = run.map.ScreenDisplay.DisplayTransformation;
        int cx, cy, x, y;
        transformation.FromMapPoint(AddInRun.Project(3.0, 51.0, AddInRun.WGS84, AddInRun.UTM31), out cx, out cy);
        transformation.FromMapPoint(ring.get_Point(1), out x, out y);
        // The second ring point should lie 5 pixels right of the projected centre at the same
        // pixel row. The display transformation converts both points to screen pixels.
        Assert.Equal(new[] { cx + 5, cy }, new[] { x, y });
        Assert.Equal(esriGeometryType.esriGeometryPoint, run.map.Drawn[1].Value.GeometryType);
      }
    }

    [Fact]
    public void TheShowButtonHidesAndShowsTheLayers()
    {
      using (AddInRun run = new AddInRun())
      {
        run.viewer.globals.add(AddInRun.Area("g", 3.01, 51.02));
        // The global is added before Settle, so it arrives through the start or first-draw fetch,
        // not through a signal.
        run.Settle();
        Assert.Single(run.map.Drawn);

        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonShowFootprints");
        // The first click hides all layers, so nothing stays drawn. The second click shows them
        // again, and the global is drawn once more.
        AddInRun.WaitFor(() => run.map.Drawn.Count == 0);
        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonShowFootprints");
        AddInRun.WaitFor(() => run.map.Drawn.Count == 1);
      }
    }

    /// <summary>Lost, the connection stops the buttons; restart starts the viewer and fetches again.</summary>
    [Fact]
    public void RestartStartsTheViewerAndFetchesAgain()
    {
      using (AddInRun run = new AddInRun())
      {
        run.Settle();
        // With the connection marked lost, the show button is clicked and a global is added. No
        // signal is sent, so only the restart's fetch can bring the global onto the map.
        run.viewer.connected = false;
        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonShowFootprints");
        run.viewer.globals.add(AddInRun.Area("g", 3.01, 51.02));

        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonRestartViewer");
        // Restart runs StartViewer, which calls start() on the installed viewer and sets connected
        // back to true.
        Assert.True(run.viewer.connected);
        AddInRun.WaitFor(() => run.map.Drawn.Count == 1);
      }
    }
  }
}
