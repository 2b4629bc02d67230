using System;
using System.Threading;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

using System.Threading.Tasks;

namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Fetches fields of view from the viewer in the background. Throttled to at least 0.2 s after
  /// the last request and after the last change.
  /// </summary>
  class UpdateFieldOfView
  {
    private MapObjectLayer layer;
    private PluginArcMap plugin;

    private long viewsUpdateTime;
    private long lastRequestTime;

    private bool isUpdating;

    private AList<MapObject> mapObjects;

    internal UpdateFieldOfView(MapObjectLayer layer, PluginArcMap plugin)
    {
      this.layer = layer;
      this.plugin = plugin;
      this.viewsUpdateTime = 0;
      this.lastRequestTime = 0;
      this.isUpdating = false;
      this.mapObjects = null;
    }

    internal void updatedViews()
    {
      this.viewsUpdateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates()
    {
      if (isUpdating) return;

      //if the last update is after the last change to the map, there is no need to update now
      if (lastRequestTime > viewsUpdateTime) return;

      long now = DateTime.Now.Ticks;

      //impose a minium time between updates
      if (lastRequestTime > 0)
      {
        if (now < lastRequestTime + 2000000) return;//minium wait is 2.000.000 ~ 0.2 second
      }

      //impose a minium time between refreshes of the canvas
      if (viewsUpdateTime > 0)
      {
        if (now < viewsUpdateTime + 2000000) return;//minium wait is 2.000.000 ~ 0.2 second
      }

      // Set before the task starts so the next timer tick cannot start a second fetch.
      isUpdating = true;
      lastRequestTime = now;
      Task.Run(() => update());
    }

    private void update()
    {
      if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "update-fov-task";
      try
      {
        Message.WriteLine("Requesting field-of-views");

        //read the map objects from the front end
        mapObjects = plugin.getViewer().getFieldOfViews2D();
        
        Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        //updating is complete
        isUpdating = false;

        //update the map layer with the new objects
        layer.update(mapObjects);

        //ask for a redraw
        plugin.RequestMapUpdate("updated field-of-views");
      }
      catch (Exception e)
      {
        Message.WriteLine("Error while updating field-of-views: " + e);
        isUpdating = false;
      }
    }
  }
}
