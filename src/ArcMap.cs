using ESRI.ArcGIS.Framework;

namespace plugin_3dm_arcmap
{
  /// <summary>
  /// The ArcMap application that loaded the add-in.
  /// </summary>
  internal static class ArcMap
  {
    internal static IApplication Application
    {
      get { return ESRI.ArcGIS.Desktop.AddIns.AddInHost.Application; }
    }
  }
}
