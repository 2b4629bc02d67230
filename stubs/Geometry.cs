// Stand-in for ArcObjects' geometry library (ESRI.ArcGIS.Geometry), not the real one: only the
// members that the add-in calls. Projection is real work, handed to ProjNET.
using System;
using System.Collections.Generic;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ESRI.ArcGIS.Geometry
{
  public enum esriGeometryType { esriGeometryPoint, esriGeometryMultipoint, esriGeometryPolyline, esriGeometryPolygon, esriGeometryPath, esriGeometryRing }

  public interface ISpatialReference { int FactoryCode { get; } }

  public interface IZAware { bool ZAware { get; set; } }

  public interface IGeometry
  {
    ISpatialReference SpatialReference { get; set; }
    esriGeometryType GeometryType { get; }
    bool IsEmpty { get; }
    void Project(ISpatialReference newReferenceSystem);
  }

  public interface IPoint : IGeometry
  {
    double X { get; set; }
    double Y { get; set; }
    double Z { get; set; }
  }

  public interface IPointCollection
  {
    int PointCount { get; }
    IPoint get_Point(int i);
    void AddPoint(IPoint point, object before, object after);
  }

  public interface IGeometryCollection
  {
    int GeometryCount { get; }
    IGeometry get_Geometry(int i);
    void AddGeometry(IGeometry geometry, object before, object after);
  }

  public interface IEnvelope
  {
    ISpatialReference SpatialReference { get; set; }
    double XMin { get; }
    double YMin { get; }
    double XMax { get; }
    double YMax { get; }
    void PutCoords(double xMin, double yMin, double xMax, double yMax);
    void CenterAt(IPoint center);
    void Expand(double dx, double dy, bool asRatio);
  }

  /// <summary>A spatial reference known by its EPSG code: 4326, 3857 or a WGS 84 UTM zone.</summary>
  public class SpatialReferenceEnvironmentClass
  {
    public ISpatialReference CreateSpatialReference(int code)
    {
      return new SpatialReference(code);
    }
  }

  class SpatialReference : ISpatialReference
  {
    internal readonly CoordinateSystem system;

    internal SpatialReference(int code)
    {
      FactoryCode = code;
      // Any code other than 4326, 3857 and the WGS 84 UTM zones throws ArgumentException here.
      // ArcObjects knows a far wider set of factory codes.
      if (code == 4326) system = GeographicCoordinateSystem.WGS84;
      else if (code == 3857) system = ProjectedCoordinateSystem.WebMercator;
      else if (code > 32600 && code <= 32660) system = ProjectedCoordinateSystem.WGS84_UTM(code - 32600, true);
      else if (code > 32700 && code <= 32760) system = ProjectedCoordinateSystem.WGS84_UTM(code - 32700, false);
      else throw new ArgumentException("Unknown spatial reference " + code);
    }

    public int FactoryCode { get; private set; }
  }

  public abstract class GeometryBase : IGeometry, IZAware
  {
    public ISpatialReference SpatialReference { get; set; }
    public bool ZAware { get; set; }
    public abstract esriGeometryType GeometryType { get; }
    public abstract bool IsEmpty { get; }
    internal abstract IEnumerable<GeometryBase> Parts();

    public void Project(ISpatialReference newReferenceSystem)
    {
      SpatialReference from = SpatialReference as SpatialReference, to = newReferenceSystem as SpatialReference;
      if (from == null || to == null || from.FactoryCode == to.FactoryCode) return;
      Transform(new CoordinateTransformationFactory().CreateFromCoordinateSystems(from.system, to.system).MathTransform, to);
    }

    internal virtual void Transform(MathTransform transform, ISpatialReference to)
    {
      foreach (GeometryBase part in Parts()) part.Transform(transform, to);
      SpatialReference = to;
    }
  }

  public class PointClass : GeometryBase, IPoint
  {
    public double X { get; set; } = double.NaN;
    public double Y { get; set; } = double.NaN;
    /// <summary>
    /// Z starts at 0 here, while a new ArcObjects point has NaN in Z as well as in X and Y.
    /// </summary>
    public double Z { get; set; }
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPoint; } }
    public override bool IsEmpty { get { return double.IsNaN(X) || double.IsNaN(Y); } }
    internal override IEnumerable<GeometryBase> Parts() { yield break; }

    /// <summary>A point that cannot be projected becomes empty.</summary>
    internal override void Transform(MathTransform transform, ISpatialReference to)
    {
      SpatialReference = to;
      if (IsEmpty) return;
      double x = X, y = Y;
      try { transform.Transform(ref x, ref y); }
      catch (Exception) { x = y = double.NaN; }
      bool valid = !double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y);
      X = valid ? x : double.NaN;
      Y = valid ? y : double.NaN;
    }
  }

  public abstract class PointCollection : GeometryBase, IPointCollection
  {
    private readonly List<IPoint> points = new List<IPoint>();
    public int PointCount { get { return points.Count; } }
    public IPoint get_Point(int i) { return points[i]; }
    /// <summary>
    /// The before and after arguments are ignored, so the point is always appended. ArcObjects
    /// inserts it before or after the given index when one is passed.
    /// </summary>
    public void AddPoint(IPoint point, object before, object after) { points.Add(point); }
    public override bool IsEmpty { get { return points.Count == 0; } }
    internal override IEnumerable<GeometryBase> Parts() { foreach (IPoint p in points) yield return (GeometryBase)p; }
  }

  public class PathClass : PointCollection
  {
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPath; } }
  }

  public class RingClass : PointCollection
  {
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryRing; } }
  }

  public class Multipoint : PointCollection
  {
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryMultipoint; } }
  }

  public abstract class GeometryCollection : GeometryBase, IGeometryCollection
  {
    private readonly List<IGeometry> geometries = new List<IGeometry>();
    public int GeometryCount { get { return geometries.Count; } }
    public IGeometry get_Geometry(int i) { return geometries[i]; }
    /// <summary>
    /// As in AddPoint, the before and after arguments are ignored and the geometry always goes
    /// last, unlike ArcObjects.
    /// </summary>
    public void AddGeometry(IGeometry geometry, object before, object after) { geometries.Add(geometry); }
    public override bool IsEmpty { get { return geometries.Count == 0; } }
    internal override IEnumerable<GeometryBase> Parts() { foreach (IGeometry g in geometries) yield return (GeometryBase)g; }
  }

  public class PolylineClass : GeometryCollection
  {
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolyline; } }
  }

  public class PolygonClass : GeometryCollection
  {
    public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPolygon; } }
  }

  public class EnvelopeClass : IEnvelope
  {
    public ISpatialReference SpatialReference { get; set; }
    public double XMin { get; private set; }
    public double YMin { get; private set; }
    public double XMax { get; private set; }
    public double YMax { get; private set; }

    public void PutCoords(double xMin, double yMin, double xMax, double yMax)
    {
      XMin = Math.Min(xMin, xMax); YMin = Math.Min(yMin, yMax);
      XMax = Math.Max(xMin, xMax); YMax = Math.Max(yMin, yMax);
    }

    /// <summary>Moves the envelope so that its centre is at the point, keeping its size.</summary>
    public void CenterAt(IPoint center)
    {
      double w = (XMax - XMin) / 2, h = (YMax - YMin) / 2;
      PutCoords(center.X - w, center.Y - h, center.X + w, center.Y + h);
    }

    /// <summary>Grows or shrinks about the centre: by factors when asRatio is set, else by distances on each side.</summary>
    public void Expand(double dx, double dy, bool asRatio)
    {
      double w = (XMax - XMin) / 2, h = (YMax - YMin) / 2, cx = XMin + w, cy = YMin + h;
      if (asRatio) { w *= dx; h *= dy; } else { w += dx; h += dy; }
      PutCoords(cx - w, cy - h, cx + w, cy + h);
    }
  }
}
