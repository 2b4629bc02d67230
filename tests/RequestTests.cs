/*
 * Tests the pick tool, the requests the viewer sends through signals, and the app state kept
 * between starts. All positions come from the fixed map of AddInRun. Its extent is 495000–505000 ×
 * 5648000–5655500 in 800 × 600 pixels, which is 12.5 m per pixel, so a pixel can be traced to a
 * UTM point and then projected to WGS 84. Viewer positions are compared to nine decimals of a
 * degree.
 */
using System;
using System.IO;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace plugin_3dm_arcmap.tests
{
  /// <summary>The pick tool and the viewer's requests.</summary>
  public class RequestTests
  {
    [Fact]
    public void AClickWithTheToolMovesTheViewerFocus()
    {
      using (AddInRun run = new AddInRun())
      {
        run.arcMap.CurrentTool = run.Command("ToolPickLocation");
        // Pixel (400, 300) is the centre of the view: x = (495000 + 505000) / 2 = 500000, and y =
        // (5648000 + 5655500) / 2 = 5651750.
        run.arcMap.Click(400, 300);

        IPoint centre = AddInRun.Project(500000, 5651750, AddInRun.UTM31, AddInRun.WGS84);
        Assert.Equal("4326", run.viewer.focusPosition.crs);
        Assert.Equal(centre.X, run.viewer.focusPosition.x, 9);
        Assert.Equal(centre.Y, run.viewer.focusPosition.y, 9);
        // An ordinary click with the tool only moves the focus and sends no pick.
        Assert.Null(run.viewer.pickPosition);
      }
    }

    /// <summary>A request makes the tool current for one pick; a cancel releases it.</summary>
    [Fact]
    public void APickRequestTakesTheNextClickAndACancelReleasesTheTool()
    {
      using (AddInRun run = new AddInRun())
      {
        run.viewer.signal("onPickPositionRequested", null);
        AddInRun.WaitFor(() => run.arcMap.CurrentTool == run.Command("ToolPickLocation"));
        // Pixel (0, 0) is the upper left corner, (495000, 5655500), because screen y grows
        // downward while northing grows upward. This first click answers the request, so it sets
        // the pick position and not the focus.
        run.arcMap.Click(0, 0);
        Assert.Null(run.viewer.focusPosition);
        IPoint corner = AddInRun.Project(495000, 5655500, AddInRun.UTM31, AddInRun.WGS84);
        Assert.Equal(corner.X, run.viewer.pickPosition.x, 9);
        Assert.Equal(corner.Y, run.viewer.pickPosition.y, 9);
        // After the one pick, the tool goes back to moving the focus.
        run.arcMap.Click(0, 0);
        Assert.NotNull(run.viewer.focusPosition);

        run.viewer.signal("onPickPositionCancelled", null);
        Assert.Null(run.arcMap.CurrentTool);
      }
    }

    /// <summary>A box twice as wide as the view (for its height) fits by its width and keeps the view's 4:3.</summary>
    [Fact]
    public void ZoomsToTheWholeBoxKeepingTheAspectRatio()
    {
      using (AddInRun run = new AddInRun())
      {
        // The map is drawn first, so the add-in has seen the starting 10000 m wide extent before
        // the zoom.
        run.arcMap.Draw();
        Bounds box = new Bounds("4326");
        box.addXY(2.9, 51.0);
        box.addXY(3.1, 51.05);
        run.viewer.signal("onZoomToExtent", box);
        // The box is about 14 km wide and 5.6 km high, so it fits by width. The new extent becomes
        // about 14 km × 10.5 km, wider than the old 10000 m. Waiting for more than 12000 tells the
        // zoom apart from the start.
        AddInRun.WaitFor(() => run.map.Extent.XMax - run.map.Extent.XMin > 12000);

        IEnvelope extent = run.map.Extent;
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        // All four corners are projected, because in UTM the box's edges are not straight lines of
        // constant x or y.
        foreach (double[] c in new[] { new[] { 2.9, 51.0 }, new[] { 3.1, 51.0 }, new[] { 2.9, 51.05 }, new[] { 3.1, 51.05 } })
        {
          IPoint p = AddInRun.Project(c[0], c[1], AddInRun.WGS84, AddInRun.UTM31);
          minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        Assert.Equal(maxX - minX, extent.XMax - extent.XMin, 3);
        Assert.True(extent.YMin < minY && extent.YMax > maxY);
        Assert.Equal((minX + maxX) / 2, (extent.XMin + extent.XMax) / 2, 3);
        Assert.Equal((minY + maxY) / 2, (extent.YMin + extent.YMax) / 2, 3);
        Assert.Equal(800.0 / 600, (extent.XMax - extent.XMin) / (extent.YMax - extent.YMin), 9);
      }
    }

    /// <summary>The state replaces the one written before, and the next start hands it to the viewer.</summary>
    [Fact]
    public void KeepsTheAppStateForTheNextStart()
    {
      using (AddInRun run = new AddInRun())
      {
        // A longer state is written before a shorter one. The file must hold only "state=1"
        // afterwards, with no tail of the older text left.
        run.viewer.signal("onAppStateChanged", "a longer, older state");
        run.viewer.signal("onAppStateChanged", "state=1");
        Assert.Equal("state=1", File.ReadAllText(AddInRun.AppStateFile));
      }
      try
      {
        // A new start reads the file and passes its text to the viewer as the app state.
        using (AddInRun next = new AddInRun())
          Assert.Equal("state=1", next.viewer.appState);
      }
      finally
      {
        // The file is deleted so that later starts see no app state again.
        File.Delete(AddInRun.AppStateFile);
      }
    }
  }
}
