namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Starts the viewer again when it lost its connection, and fetches all layers again.
  /// </summary>
  class ButtonRestartViewer : ESRI.ArcGIS.Desktop.AddIns.Button
  {
    protected override void OnClick()
    {
      if (PluginArcMap.INSTANCE != null) PluginArcMap.INSTANCE.restart();
    }
  }

  /// <summary>
  /// Hides the viewer layers, and shows them again on the next click.
  /// </summary>
  class ButtonShowFootprints : ESRI.ArcGIS.Desktop.AddIns.Button
  {
    private bool visible = true;

    protected override void OnClick()
    {
      visible = !visible;
      if (PluginArcMap.INSTANCE != null) PluginArcMap.INSTANCE.doShowFootprints(visible);
    }
  }

  class ButtonSaveMeasurement : ESRI.ArcGIS.Desktop.AddIns.Button
  {
    protected override void OnClick()
    {
      if (PluginArcMap.INSTANCE != null) PluginArcMap.INSTANCE.doSaveMeasurement();
    }
  }

  class ButtonAddOverlays : ESRI.ArcGIS.Desktop.AddIns.Button
  {
    protected override void OnClick()
    {
      if (PluginArcMap.INSTANCE != null) PluginArcMap.INSTANCE.doAddOverlays();
    }
  }
}
