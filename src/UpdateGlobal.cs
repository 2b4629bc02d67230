using System;
using System.Threading;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

using System.Threading.Tasks;

namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Fetches the shared global objects in the background, throttled to 0.1 s.
  /// </summary>
  class UpdateGlobal
  {
    private MapObjectLayer layer;
    private PluginArcMap plugin;

    private long updateTime;
    private long lastRequestTime;

    private bool isUpdating;

    private AList<MapObject> mapObjects;

    internal UpdateGlobal(MapObjectLayer layer, PluginArcMap plugin)
    {
      this.layer = layer;
      this.plugin = plugin;
      this.updateTime = 0;
      this.lastRequestTime = 0;
      this.isUpdating = false;
      this.mapObjects = null;
    }

    internal void updatedGlobals()
    {
      this.updateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates()
    {
      // Same guard order as the other updaters: a running fetch, then a fresh-enough result, then
      // the two minimum gaps.
      if (isUpdating) return;

      //if the last update is after the last change to the data, there is no need to update now
      if (lastRequestTime > updateTime) return;

      long now = DateTime.Now.Ticks;

      //impose a minium time between updates
      if (lastRequestTime > 0)
      {
        if (now < lastRequestTime + 1000000) return;//minium wait is 1.000.000 ~ 0.1 seconds
      }

      //impose a minium time between refreshes of the canvas
      if (updateTime > 0)
      {
        if (now < updateTime + 1000000) return;//minium wait is 1.000.000 ~ 0.1 seconds
      }

      isUpdating = true;
      lastRequestTime = now;
      Task.Run(() => update());
    }

    private void update()
    {
      if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "update-global-task";
      try
      {
        Message.WriteLine("Requesting globals");

        //read the map objects from the front end
        mapObjects = plugin.getViewer().getGlobals();
        
        // The result may be null. It is still passed to layer.update.
        if (mapObjects != null) Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        //updating is complete
        isUpdating = false;

        //update the map layer with the new objects
        layer.update(mapObjects);

        //ask for a redraw
        plugin.RequestMapUpdate("updated globals");
      }
      catch (Exception e)
      {
        Message.WriteLine("Error while updating globals: " + e);
        isUpdating = false;
      }
    }
  }
}
