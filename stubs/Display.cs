// Stand-in for ArcObjects' display library (ESRI.ArcGIS.Display), not the real one: a display
// that keeps what it was asked to draw, and a display transformation that fits the map extent into a
// device frame of pixels and maps between the two.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Display
{
  public interface ISymbol { }

  public class RgbColorClass
  {
    public int Red, Green, Blue;
    public byte Transparency = 255;
  }

  public class SimpleMarkerSymbolClass : ISymbol { public RgbColorClass Color; }
  public class SimpleLineSymbolClass : ISymbol { public RgbColorClass Color; public double Width; }
  public class SimpleFillSymbolClass : ISymbol { public RgbColorClass Color; public SimpleLineSymbolClass Outline; }

  public interface IDisplayTransformation
  {
    IEnvelope VisibleBounds { get; }
    double ScaleRatio { get; }
    ISpatialReference SpatialReference { get; }
    void FromMapPoint(IPoint mapPoint, out int x, out int y);
    IPoint ToMapPoint(int x, int y);
  }

  public interface IDisplay
  {
    IDisplayTransformation DisplayTransformation { get; }
    void SetSymbol(ISymbol symbol);
    void DrawPoint(IGeometry geometry);
    void DrawPolyline(IGeometry geometry);
    void DrawPolygon(IGeometry geometry);
  }

  public class DisplayTransformationClass : IDisplayTransformation
  {
    private readonly int width, height;
    private double xMin, yMax, resolution;

    public DisplayTransformationClass(ISpatialReference spatialReference, int width, int height)
    {
      SpatialReference = spatialReference;
      this.width = width;
      this.height = height;
    }

    public ISpatialReference SpatialReference { get; private set; }

    /// <summary>The extent asked for, centred and grown in one direction to the frame's aspect ratio.</summary>
    public IEnvelope Bounds
    {
      set
      {
        resolution = Math.Max((value.XMax - value.XMin) / width, (value.YMax - value.YMin) / height);
        xMin = (value.XMin + value.XMax - resolution * width) / 2;
        yMax = (value.YMin + value.YMax + resolution * height) / 2;
      }
    }

    public IEnvelope VisibleBounds
    {
      get
      {
        IEnvelope bounds = new EnvelopeClass();
        bounds.SpatialReference = SpatialReference;
        bounds.PutCoords(xMin, yMax - resolution * height, xMin + resolution * width, yMax);
        return bounds;
      }
    }

    /// <summary>Map units (metres) per pixel of 1/96 inch, as a scale ratio.</summary>
    public double ScaleRatio { get { return resolution * 96 / 0.0254; } }

    public void FromMapPoint(IPoint mapPoint, out int x, out int y)
    {
      x = (int)Math.Round((mapPoint.X - xMin) / resolution);
      y = (int)Math.Round((yMax - mapPoint.Y) / resolution);
    }

    public IPoint ToMapPoint(int x, int y)
    {
      IPoint point = new PointClass();
      point.SpatialReference = SpatialReference;
      point.X = xMin + x * resolution;
      point.Y = yMax - y * resolution;
      return point;
    }
  }

  /// <summary>Keeps each symbol and geometry drawn since the last Clear.</summary>
  public class ScreenDisplayClass : IDisplay
  {
    private List<KeyValuePair<ISymbol, IGeometry>> drawing = new List<KeyValuePair<ISymbol, IGeometry>>();
    private ISymbol symbol;

    public ScreenDisplayClass(DisplayTransformationClass transformation) { DisplayTransformation = transformation; }

    public IDisplayTransformation DisplayTransformation { get; private set; }

    public void Clear() { drawing = new List<KeyValuePair<ISymbol, IGeometry>>(); }

    /// <summary>What was drawn since the last Clear.</summary>
    public List<KeyValuePair<ISymbol, IGeometry>> Drawn { get { return drawing; } }

    public void SetSymbol(ISymbol symbol) { this.symbol = symbol; }
    public void DrawPoint(IGeometry geometry) { drawing.Add(new KeyValuePair<ISymbol, IGeometry>(symbol, geometry)); }
    public void DrawPolyline(IGeometry geometry) { DrawPoint(geometry); }
    public void DrawPolygon(IGeometry geometry) { DrawPoint(geometry); }
  }
}
