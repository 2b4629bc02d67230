using renvalio.mapping3d.sdk.viewer;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;

namespace plugin_3dm_arcmap
{
  /// <summary>
  /// Holds the latest map objects of one updater and draws them on the map. update runs on worker
  /// threads and Draw on the UI thread, so Draw reads the list once.
  /// </summary>
  class MapObjectLayer
  {
    private volatile AList<MapObject> mapObjects = null;
    private volatile bool visible = true;

    /// <summary>
    /// Null clears the layer.
    /// </summary>
    internal void update(AList<MapObject> mapObjects)
    {
      this.mapObjects = mapObjects;
    }

    internal void setVisible(bool visible)
    {
      this.visible = visible;
    }

    internal void Draw(IDisplay display)
    {
      AList<MapObject> objects = mapObjects;
      if (!visible || objects == null) return;

      foreach (MapObject mapObject in objects.toArray())
      {
        IGeometry geometry = MapObjects.GetMapObjectGeometry(mapObject, display);
        if (geometry == null) continue;
        geometry.Project(display.DisplayTransformation.SpatialReference);

        if (geometry.GeometryType == esriGeometryType.esriGeometryPolygon)
        {
          SimpleFillSymbolClass symbol = new SimpleFillSymbolClass();
          symbol.Color = toColor(mapObject.fillColor);
          symbol.Outline = lineSymbol(mapObject);
          display.SetSymbol(symbol);
          display.DrawPolygon(geometry);
        }
        else if (geometry.GeometryType == esriGeometryType.esriGeometryPolyline)
        {
          display.SetSymbol(lineSymbol(mapObject));
          display.DrawPolyline(geometry);
        }
        else
        {
          SimpleMarkerSymbolClass symbol = new SimpleMarkerSymbolClass();
          symbol.Color = toColor(mapObject.color);
          display.SetSymbol(symbol);
          display.DrawPoint(geometry);
        }
      }
    }

    private static SimpleLineSymbolClass lineSymbol(MapObject mapObject)
    {
      SimpleLineSymbolClass symbol = new SimpleLineSymbolClass();
      symbol.Color = toColor(mapObject.color);
      symbol.Width = mapObject.lineWidth;
      return symbol;
    }

    /// <summary>
    /// A missing color is fully transparent.
    /// </summary>
    private static RgbColorClass toColor(Color color)
    {
      RgbColorClass rgb = new RgbColorClass();
      if (color == null)
      {
        rgb.Transparency = 0;
        return rgb;
      }
      rgb.Red = color.red;
      rgb.Green = color.green;
      rgb.Blue = color.blue;
      rgb.Transparency = (byte)color.alpha;
      return rgb;
    }
  }
}
