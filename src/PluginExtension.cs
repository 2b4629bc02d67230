namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Loaded when ArcMap starts: it starts the plugin, and closes it when ArcMap shuts down.
  /// </summary>
  class PluginExtension : ESRI.ArcGIS.Desktop.AddIns.Extension
  {
    private PluginArcMap plugin;

    protected override void OnStartup()
    {
      plugin = new PluginArcMap();
    }

    protected override void OnShutdown()
    {
      plugin.Close();
    }
  }
}
