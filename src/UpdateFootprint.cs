using System;
using System.Threading;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

using System.Threading.Tasks;

namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Fetches streaming footprints for the current map extent and scale. Throttled to 2 s, a coarser
  /// throttle than the other layers.
  /// </summary>
  class UpdateFootprint
  {
    private MapObjectLayer layer;
    private PluginArcMap plugin;

    private long mapCanvasUpdateTime;
    private long lastRequestTime;

    private bool isUpdating;

    private AList<MapObject> mapObjects;

    internal UpdateFootprint(MapObjectLayer layer, PluginArcMap plugin)
    {
      this.layer = layer;
      this.plugin = plugin;
      this.mapCanvasUpdateTime = 0;
      this.lastRequestTime = 0;
      this.isUpdating = false;
      this.mapObjects = null;
    }

    internal void updatedMapCanvas()
    {
      this.mapCanvasUpdateTime = DateTime.Now.Ticks;
    }

    /// <summary>
    /// Called from the timer. A fetch is skipped when one is already running, when nothing has
    /// changed since the last request, or when under 2 s (20,000,000 ticks of 100 ns) have passed
    /// since the last request or the last change.
    /// </summary>
    internal void checkForUpdates()
    {
      if (isUpdating) return;

      //if the last update is after the last change to the map, there is no need to update now
      if (lastRequestTime > mapCanvasUpdateTime) return;

      long now = DateTime.Now.Ticks;

      //impose a minium time between updates
      if (lastRequestTime > 0)
      {
        if (now < lastRequestTime + 20000000) return;//minium wait is 20.000.000 ~ 2 seconds
      }

      //impose a minium time between refreshes of the canvas
      if (mapCanvasUpdateTime > 0)
      {
        if (now < mapCanvasUpdateTime + 20000000) return;//minium wait is 20.000.000 ~ 2 seconds
      }

      // Claimed before the task starts so that overlapping timer ticks do not start duplicate
      // fetches.
      isUpdating = true;
      lastRequestTime = now;
      Task.Run(() => update());
    }

    private void update()
    {
      if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "update-footprint-task";
      try
      {
        Message.WriteLine("Requesting streaming footprints");

        //get the map extent
        double mapScale = plugin.getMapScale();
        // Until the first draw has set the scale and extent there is nothing to ask for. The flag
        // is cleared; the draw that sets them marks the canvas changed, so a fetch follows then.
        if (mapScale <= 0)
        {
          isUpdating = false;
          return;
        }

        Bounds extent = plugin.getMapExtent();
        if (extent == null)
        {
          isUpdating = false;
          return;
        }
        
        Message.WriteLine("Map extent " + extent + " scale " + mapScale);

        //read the map objects from the front end
        Promise<AList<MapObject>> promise = plugin.getViewer().getFootprints2D(extent, mapScale);
        Message.WriteLine("Awaiting footprints with promise id " + promise.getId());
        // Blocks this worker thread, not the UI, until the viewer answers.
        mapObjects = promise.waitFor();
        
        Message.WriteLine("Got " + mapObjects.size() + " footprint mapobjects");

        //updating is complete
        isUpdating = false;

        //update the map layer with the new objects
        layer.update(mapObjects);

        //ask for a redraw
        plugin.RequestMapUpdate("updated footprints");
      }
      catch (Exception e)
      {
        Message.WriteLine("Error while updating footprints: " + e);
        isUpdating = false;
      }
    }
  }
}
