/*
 * Connects an ArcMap session to a 3D viewer run through the SDK host. Viewer signals only
 * timestamp the matching updater. A 100 ms timer polls the four updaters, which throttle
 * themselves and fetch map objects on background tasks; each fetch ends by posting a map refresh
 * to the UI thread captured at construction. The AfterDraw handler paints the four layers and,
 * when the visible bounds have moved, recomputes the shared extent and scale and marks footprints
 * and field-of-views stale. Work that touches ArcMap views is posted to that UI thread rather than
 * run where the signal arrives.
 */
using System;
using System.IO;
using System.Threading;

using RenvaLio.Mapping3D.SDK;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Framework;

using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace plugin_3dm_arcmap
{
  class PluginArcMap : SDKViewerApplication3DM
  {
    /// <summary>
    /// Static handle used by the timer callback and the map tool; it stays null until the
    /// constructor's first statement has run.
    /// </summary>
    internal static PluginArcMap INSTANCE = null;
    private static String CONFIG_FILENAME = "C:\\plugins\\plugin_arcmap.ini";

    private SDKViewerHost viewerHost = null;

    private MapObjectLayer footprintLayer;
    private MapObjectLayer fieldOfViewLayer;
    private MapObjectLayer measureLayer;
    private MapObjectLayer globalLayer;

    private UpdateFootprint footprintUpdater;
    private UpdateFieldOfView fieldOfViewUpdater;
    private UpdateMeasurement measurementUpdater;
    private UpdateGlobal globalUpdater;
    private Timer refreshTimer;

    /// <summary>
    /// Captured in the constructor, which runs on ArcMap's UI thread; background tasks and signal
    /// handlers post view work through it.
    /// </summary>
    private SynchronizationContext uiThread;

    private IMap map0 = null;
    /// <summary>
    /// Corners of the last visible bounds seen, in map units. They start at 0, so the first draw
    /// with non-zero bounds counts as a move.
    /// </summary>
    private double viewX0;
    private double viewY0;
    private double viewX1;
    private double viewY1;
    /// <summary>
    /// Latest visible bounds, null until the first draw; zooming needs it for the map's spatial
    /// reference and current size.
    /// </summary>
    private IEnvelope viewBounds = null;
    /// <summary>
    /// Extent in viewer coordinates and display scale ratio, set only when the bounds move; until
    /// then they are null and 0, and the footprint updater skips fetching.
    /// </summary>
    private Bounds mapExtent;
    private double mapScale;

    /// <summary>
    /// Created by the add-in's extension when ArcMap starts it, on ArcMap's UI thread.
    /// </summary>
    internal PluginArcMap()
    {
      // Set first so that code reaching the plugin through INSTANCE finds it; the timer that reads
      // it is only started at the end.
      INSTANCE = this;
      // Built before any layer draws or any point is projected, since both convert to and from
      // this spatial reference.
      MapObjects.VIEWER_CRS = new SpatialReferenceEnvironmentClass().CreateSpatialReference(MapObjects.VIEWER_CRS_CODE);
      uiThread = SynchronizationContext.Current;
      map0 = ((IMxDocument)ArcMap.Application.Document).FocusMap;

      footprintLayer = new MapObjectLayer();
      fieldOfViewLayer = new MapObjectLayer();
      measureLayer = new MapObjectLayer();
      globalLayer = new MapObjectLayer();
      footprintUpdater = new UpdateFootprint(footprintLayer, this);
      fieldOfViewUpdater = new UpdateFieldOfView(fieldOfViewLayer, this);
      measurementUpdater = new UpdateMeasurement(measureLayer, this);
      globalUpdater = new UpdateGlobal(globalLayer, this);
      ((IActiveViewEvents_Event)map0).AfterDraw += drawMapObjects;

      // The viewer starts with the state saved by the last session, or with null when no state
      // file exists.
      viewerHost = new SDKViewerHost(this, readApplicationStateFile());
      viewerHost.StartViewer();

      // Started last so the first tick finds every updater and the host already built; Elapsed
      // fires on a thread-pool thread, not the UI thread.
      refreshTimer = new Timer(100);
      refreshTimer.Elapsed += doRefresh;
      refreshTimer.Start();
    }

    public void Close()
    {
      refreshTimer.Stop();
    }

    internal IMap getMap()
    {
      return map0;
    }
    
    internal Bounds getMapExtent()
    {
      return mapExtent;
    }
    
    internal double getMapScale()
    {
      return mapScale;
    }

    internal IFeatureLayer getSelectedFeatureLayer()
    {
      IMxDocument doc = (IMxDocument)ArcMap.Application.Document;
      IContentsView contentsView = doc.CurrentContentsView;

      // Only a feature layer selected in the table of contents counts; nothing selected, or
      // anything else selected, gives null.
      if (contentsView.SelectedItem is IFeatureLayer) return (IFeatureLayer)contentsView.SelectedItem;

      return null;
    }

    String SDKViewerApplication3DM.GetApplicationName()
    {
      return "ArcMap Plugin by RenvaLio";
    }

    public bool isReady()
    {
      return viewerHost.isViewerReady();
    }

    public Viewer3DM getViewer()
    {
      return viewerHost.GetViewer();
    }

    /// <summary>
    /// Parses key=value lines, split at the first '=' with both sides trimmed:
    /// "default.attribute.value.Status = open" gives key "default.attribute.value.Status" and value
    /// "open". Lines with no '=', or with '=' first, are skipped; a missing file gives an empty
    /// map.
    /// </summary>
    internal AMap<String> readConfigurationFile()
    {
      AMap<String> map = new AMap<String>(Collections.TYPE_STRING);
      if (File.Exists(CONFIG_FILENAME))
      {
        String[] lines = File.ReadAllLines(CONFIG_FILENAME);
        if (lines == null) lines = new String[0];
        for (int i = 0; i < lines.Length; i++)
        {
          String line = lines[i];
          int pos = line.IndexOf("=");
          if (pos > 0)
          {
            String key = line.Substring(0, pos).Trim();
            String value = line.Substring(pos + 1).Trim();
            if (key.Length > 0) map.set(key, value);
          }
        }
      }
      return map;
    }

    private String readApplicationStateFile()
    {
      //read the application state file
      String appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio");
      String filename = Path.Combine(appDataFolder, "arcmap_3dmc_app_state.ini");

      // No saved state yet: the viewer is started with null.
      if (!File.Exists(filename)) return null;

      // Read back one byte per char, as writeApplicationStateFile writes it.
      String text = File.ReadAllText(filename, System.Text.Encoding.GetEncoding(28591));

      if (text != null) Message.WriteLine("Read app state (size " + text.Length + ") from '" + filename + "'");

      return text;
    }

    private void writeApplicationStateFile(String appState)
    {
      if (appState == null) return;

      String appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio");

      if (!Directory.Exists(appDataFolder)) Directory.CreateDirectory(appDataFolder);

      String filename = Path.Combine(appDataFolder, "arcmap_3dmc_app_state.ini");

      Message.WriteLine("Writing app state (size " + appState.Length + ") to '" + filename + "'");

      // Each char is written as its low byte only, so the reader must decode one byte per char.
      FileStream os = new FileStream(filename, FileMode.Create);

      for (int i = 0; i < appState.Length; i++)
      {
        os.WriteByte((Byte)appState[i]);
      }

      os.Close();
    }

    void OnAppStateChanged(String appState)
    {
      Message.WriteLine("Got 'onAppStateChanged' signal (" + appState + ")");
      writeApplicationStateFile(appState);
    }

    void OnFootprintsChanged(String message)
    {
      Message.WriteLine("Got 'onFootprintsChanged' signal");
      footprintUpdater.updatedMapCanvas();
    }

    void OnFieldOfViewsChanged(String message)
    {
      Message.WriteLine("Got 'onFieldOfViewsChanged' signal");
      fieldOfViewUpdater.updatedViews();
    }

    void OnMeasureStateChanged(String message)
    {
      Message.WriteLine("Got 'onMeasureStateChanged' signal");
      measurementUpdater.updatedMeasurement();
    }

    void OnGlobalsChanged(String message)
    {
      Message.WriteLine("Got 'onGlobalsChanged' signal");
      globalUpdater.updatedGlobals();
    }

    void OnZoomToExtent(Bounds bounds)
    {
      Message.WriteLine("Got 'onZoomToExtent' signal (" + bounds + ")");
      //zoom to extent requires an active view -- so we need to schedule this 
      uiThread.Post(delegate(object c) { OnZoomToExtent2(bounds); }, null);
    }

    /// <summary>
    /// Runs on the UI thread. It fits the current view's shape around the requested viewer-space
    /// bounds, keeping the view's aspect ratio.
    /// </summary>
    void OnZoomToExtent2(Bounds bounds)
    {
      try
      {
        IEnvelope viewBounds0 = this.viewBounds;
        // Before the first draw there is no view to scale from, so the request is dropped.
        if (viewBounds0 == null) return;
        ISpatialReference sr = viewBounds0.SpatialReference;
        if (sr == null) return;

        // A copy is changed so the current extent object is left as it is until the new one is
        // assigned.
        IEnvelope viewBounds = new EnvelopeClass();
        viewBounds.SpatialReference = sr;
        viewBounds.PutCoords(viewBounds0.XMin, viewBounds0.YMin, viewBounds0.XMax, viewBounds0.YMax);

        Message.WriteLine("Zoom to extent " + bounds + " in map crs " + sr.FactoryCode);

        //the extent to zoom to is in viewer space, need to project
        IPoint p1 = MapObjects.createPoint2D(bounds.minX, bounds.minY, MapObjects.VIEWER_CRS);
        // All four corners are projected because a reprojected rectangle need not stay
        // axis-aligned; the bounding box of the four covers it.
        p1.Project(sr);
        IPoint p2 = MapObjects.createPoint2D(bounds.maxX, bounds.minY, MapObjects.VIEWER_CRS);
        p2.Project(sr);
        IPoint p3 = MapObjects.createPoint2D(bounds.minX, bounds.maxY, MapObjects.VIEWER_CRS);
        p3.Project(sr);
        IPoint p4 = MapObjects.createPoint2D(bounds.maxX, bounds.maxY, MapObjects.VIEWER_CRS);
        p4.Project(sr);

        double minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
        double minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
        double maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
        double maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
        double cX = 0.5 * (minX + maxX);
        double cY = 0.5 * (minY + maxY);

        viewBounds.CenterAt(MapObjects.createPoint2D(cX, cY, sr));

        // Example: a view 1000 wide and 500 high, target 200 by 200: scaleX 0.2, scaleY 0.4, so
        // the larger value 0.4 gives a 400 by 200 view that holds the target in both directions.
        double scaleX = (maxX - minX) / (viewBounds0.XMax - viewBounds0.XMin);
        double scaleY = (maxY - minY) / (viewBounds0.YMax - viewBounds0.YMin);
        double scale = Math.Max(scaleX, scaleY);

        // With asRatio true the copy is scaled about its centre by this factor.
        viewBounds.Expand(scale, scale, true);

        ((IActiveView)map0).Extent = viewBounds;
      }
      catch (Exception e)
      {
        Message.WriteLine("Exception while zooming to extent: " + e);
      }
    }

    void OnPickPositionRequested(String message)
    {
      Message.WriteLine("Got 'onPickPositionRequested' signal");
      uiThread.Post(delegate(object c) { OnPickPositionRequested2(); }, null);
    }

    void OnPickPositionRequested2()
    {
      if (ToolPickLocation.INSTANCE != null) ToolPickLocation.INSTANCE.startPickPosition();
    }

    void OnPickPositionCancelled(String value)
    {
      Message.WriteLine("Got 'onPickPositionCancelled' signal");
      if (ToolPickLocation.INSTANCE != null) ToolPickLocation.INSTANCE.stopPickPosition();
    }

    private delegate void DoMapUpdateCallback(String reason);

    /// <summary>
    /// Must run on the UI thread; the reason is only used in the log line RequestMapUpdate writes.
    /// </summary>
    internal void DoMapUpdate(String reason)
    {
      Message.WriteLine("Refreshing map");
      ((IActiveView)map0).Refresh();
    }

    /// <summary>
    /// Called from the updaters' background tasks. Nothing is drawn while the viewer isn't ready;
    /// otherwise the refresh is queued on the UI thread, and the next draw repaints the layers.
    /// </summary>
    internal void RequestMapUpdate(String reason)
    {
      Message.WriteLine("Requesting map redraw for reason '" + reason + "'");

      if (viewerHost == null) return;
      if (!viewerHost.isViewerReady()) return;

      //this needs to be done on the main thread -- ask to do the update on the main thread
      if (map0 == null) return;
      uiThread.Post(delegate(object c) { DoMapUpdate(reason); }, null);
    }

    /// <summary>
    /// Called after each geography draw. Exact comparison of the four corners means any pan or
    /// zoom, however small, counts as a move.
    /// </summary>
    private void checkChangedMapBounds(IDisplay display)
    {
      viewBounds = display.DisplayTransformation.VisibleBounds;
      if (viewBounds == null) return;

      bool isBoundsChanged = false;

      if (viewBounds.XMin != viewX0) isBoundsChanged = true;
      if (viewBounds.YMin != viewY0) isBoundsChanged = true;
      if (viewBounds.XMax != viewX1) isBoundsChanged = true;
      if (viewBounds.YMax != viewY1) isBoundsChanged = true;

      if (!isBoundsChanged) return;

      viewX0 = viewBounds.XMin;
      viewY0 = viewBounds.YMin;
      viewX1 = viewBounds.XMax;
      viewY1 = viewBounds.YMax;

      Message.WriteLine("moved map");

      // Scale and extent are only recomputed on a move; the extent is converted to viewer
      // coordinates, which the footprint request uses.
      mapScale = display.DisplayTransformation.ScaleRatio;
      mapExtent = MapObjects.transformExtent(viewBounds, MapObjects.VIEWER_CRS);

      // These calls only timestamp a change; the fetch waits for the updater's own throttle on a
      // later timer tick.
      footprintUpdater.updatedMapCanvas();
      fieldOfViewUpdater.updatedViews();
    }

    /// <summary>
    /// Handles AfterDraw on the focus map. Layers drawn later appear over earlier ones, so
    /// measurements end up on top of footprints.
    /// </summary>
    private void drawMapObjects(IDisplay display, esriViewDrawPhase phase)
    {
      // Layers are drawn in the geography phase, and also when the phase value is 65535.
      if (phase == esriViewDrawPhase.esriViewGeography || ((int)phase) == 65535)
      {
        footprintLayer.Draw(display);
        globalLayer.Draw(display);
        fieldOfViewLayer.Draw(display);
        measureLayer.Draw(display);

        checkChangedMapBounds(display);
      }
    }

    /// <summary>
    /// Timer callback on a thread-pool thread. Each checkForUpdates returns at once unless its data
    /// changed and its wait has passed.
    /// </summary>
    private static void doRefresh(Object source, ElapsedEventArgs e)
    {
      PluginArcMap plugin = INSTANCE;
      if (plugin != null && plugin.viewerHost.isViewerReady())
      {
        plugin.footprintUpdater.checkForUpdates();
        plugin.fieldOfViewUpdater.checkForUpdates();
        plugin.measurementUpdater.checkForUpdates();
        plugin.globalUpdater.checkForUpdates();
      }
    }

    /// <summary>
    /// Reconnects only when the host has no connection, then marks all four kinds of data stale so
    /// the next ticks fetch everything again.
    /// </summary>
    internal void restart()
    {
      if (!viewerHost.hasViewerConnection()) viewerHost.StartViewer();

      footprintUpdater.updatedMapCanvas();
      fieldOfViewUpdater.updatedViews();
      measurementUpdater.updatedMeasurement();
      globalUpdater.updatedGlobals();
    }

    /// <summary>
    /// Shows or hides all four layers together; while the viewer isn't ready the call does nothing.
    /// </summary>
    internal void doShowFootprints(bool visible)
    {
      if (viewerHost.isViewerReady())
      {
        footprintLayer.setVisible(visible);
        fieldOfViewLayer.setVisible(visible);
        measureLayer.setVisible(visible);
        globalLayer.setVisible(visible);
        RequestMapUpdate("toggled footprint visibility: " + visible);
      }
    }

    internal void doSaveMeasurement()
    {
      try
      {
        Message.WriteLine("doSaveMeasurement");
        // Saving needs a map and a ready viewer; any exception is logged here, including
        // conversion errors from setting attributes.
        if (map0 == null) return;

        if (viewerHost.isViewerReady())
        {
          measurementUpdater.doSaveMeasurement();
        }
      }
      catch (Exception e)
      {
        Message.WriteLine("Exception while saving measurement: " + e);
      }
    }

    internal void doAddOverlays()
    {
      try
      {
        Message.WriteLine("doAddOverlays");
        if (map0 == null) return;

        if (viewerHost.isViewerReady())
        {
          Overlays.doAddOverlays(map0, getViewer());
        }
      }
      catch (Exception e)
      {
        Message.WriteLine("Exception while adding overlays: " + e);
      }
    }
  }
}
