/*
 * Map tool that turns a click into a viewer position. The click point is projected to the viewer's
 * spatial reference and sent as a pick position when the viewer asked for one, otherwise as a
 * focus position. Pick mode ends after any click.
 */
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Framework;
using System.Windows.Forms;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

namespace plugin_3dm_arcmap
{
  class ToolPickLocation : ESRI.ArcGIS.Desktop.AddIns.Tool
  {
    public static ToolPickLocation INSTANCE = null;

    /// <summary>
    /// Set only by startPickPosition; it selects what the next click sends.
    /// </summary>
    internal bool pickPositionMode = false;

    public ToolPickLocation()
    {
      INSTANCE = this;
      Cursor = Cursors.Cross;
    }

    internal void startPickPosition()
    {
      pickPositionMode = true;
      ICommandItem cmd = ArcMap.Application.Document.CommandBars.Find("plugin_3dm_arcmap_ToolPickLocation");
      // Makes this tool current by its command id; when the id isn't found, only the flag is set.
      if (cmd != null) ArcMap.Application.CurrentTool = cmd;
    }

    internal void stopPickPosition()
    {
      ICommandItem cmd = ArcMap.Application.Document.CommandBars.Find("plugin_3dm_arcmap_ToolPickLocation");
      // Clears the current tool only when it is this tool, so a tool the user picked since then is
      // kept.
      if (cmd != null && ArcMap.Application.CurrentTool == cmd) ArcMap.Application.CurrentTool = null; 
      pickPositionMode = false;
    }

    protected override void OnUpdate()
    {
      this.Cursor = System.Windows.Forms.Cursors.Cross;
    }

    protected override void OnActivate()
    {
    }

    protected override bool OnDeactivate()
    {            
      return base.OnDeactivate();        
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (PluginArcMap.INSTANCE != null && PluginArcMap.INSTANCE.isReady())
      {
        IDisplay display = ((IActiveView)PluginArcMap.INSTANCE.getMap()).ScreenDisplay;
        IPoint p = display.DisplayTransformation.ToMapPoint(e.X, e.Y);
        p.Project(MapObjects.VIEWER_CRS);

        Viewer3DM viewer = PluginArcMap.INSTANCE.getViewer();
        Coordinate c = Coordinate.fromXY("" + MapObjects.VIEWER_CRS_CODE, p.X, p.Y);
        if (pickPositionMode) viewer.setPickPosition(c);
        else viewer.setFocusPosition(c);
      }
      // Cleared even when the viewer isn't ready, so one click always ends pick mode.
      pickPositionMode = false;
    }
  }
}
