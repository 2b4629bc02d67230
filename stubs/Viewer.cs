// Stand-in for the 3D viewer's SDK (RenvaLio.Mapping3D.SDK, renvalio.mapping3d.sdk.viewer,
// com.nordenia.tool.message), not the real one: its data classes as small working replacements, and
// the viewer itself as a plain stand-in that holds what a test or the example gives it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using renvalio.mapping3d.sdk.viewer;

namespace com.nordenia.tool.message
{
  public static class Message
  {
    public static void WriteLine(String text) { Console.WriteLine(text); }
  }
}

namespace renvalio.mapping3d.sdk.viewer
{
  public static class Constants { public const String CRS_WGS84 = "4326"; }

  public static class Collections { public static readonly Type TYPE_STRING = typeof(String); }

  public class AList<T>
  {
    private readonly List<T> items = new List<T>();
    public AList(Type type) { }
    public int size() { lock (items) return items.Count; }
    public T get(int index) { lock (items) return items[index]; }
    public void add(T item) { lock (items) items.Add(item); }
    internal void clear() { lock (items) items.Clear(); }
    public T[] toArray() { lock (items) return items.ToArray(); }
  }

  /// <summary>Keys kept in the order they were first set.</summary>
  public class AMap<T>
  {
    private readonly Dictionary<String, T> values = new Dictionary<String, T>();
    private readonly AList<String> keys = new AList<String>(Collections.TYPE_STRING);
    public AMap(Type type) { }
    public void set(String key, T value) { if (!values.ContainsKey(key)) keys.add(key); values[key] = value; }
    public T get(String key) { T value; return values.TryGetValue(key, out value) ? value : default(T); }
    public AList<String> listKeys() { return keys; }
  }

  public class Coordinate
  {
    public String crs;
    public double x, y, z;
    public bool is3D;

    public Coordinate(String crs, double x, double y, double z, bool is3D)
    {
      this.crs = crs; this.x = x; this.y = y; this.z = z; this.is3D = is3D;
    }

    public static Coordinate fromXY(String crs, double x, double y) { return new Coordinate(crs, x, y, 0, false); }
    public static Coordinate fromXYZ(String crs, double x, double y, double z) { return new Coordinate(crs, x, y, z, true); }
  }

  public class CoordinatePart
  {
    public String crs;
    public AList<Coordinate> points = new AList<Coordinate>(typeof(Coordinate));
  }

  public class CoordinatePath
  {
    public String crs;
    public AList<CoordinatePart> parts = new AList<CoordinatePart>(typeof(CoordinatePart));
  }

  /// <summary>An axis-aligned box; empty until the first addXY.</summary>
  public class Bounds
  {
    public String crs;
    public double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

    public Bounds(String crs) { this.crs = crs; }

    public void addXY(double x, double y)
    {
      minX = Math.Min(minX, x); minY = Math.Min(minY, y);
      maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
    }

    public override String ToString() { return "[" + minX + "," + minY + " - " + maxX + "," + maxY + " in " + crs + "]"; }
  }

  public class Color
  {
    public readonly int red, green, blue, alpha;
    private Color(int red, int green, int blue, int alpha) { this.red = red; this.green = green; this.blue = blue; this.alpha = alpha; }
    public static Color fromRGBA(int red, int green, int blue, int alpha) { return new Color(red, green, blue, alpha); }
  }

  public class MapObject
  {
    public static readonly Type TYPE = typeof(MapObject);
    public String objectId;
    public Coordinate spatialPoint;
    public CoordinatePath spatialLine, spatialArea, symbolPath;
    public Color color, fillColor;
    public double lineWidth;
  }

  public class MeasureProperty { public String name, label, value, unit; }

  public class MeasureState
  {
    public AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);
    public AList<MeasureProperty> properties = new AList<MeasureProperty>(typeof(MeasureProperty));
  }

  /// <summary>An answer of the viewer, here already given.</summary>
  public class Promise<T>
  {
    private static int lastId;
    private readonly int id = Interlocked.Increment(ref lastId);
    private readonly T value;
    internal Promise(T value) { this.value = value; }
    public int getId() { return id; }
    public T waitFor() { return value; }
  }

  /// <summary>
  /// The viewer as the SDK shows it: it answers with what it holds and keeps what it is sent.
  /// signal() sends one of its signals to the application, as the viewer does when its state changes.
  /// </summary>
  public class Viewer3DM
  {
    /// <summary>The viewer installed on this machine, which SDKViewerHost.StartViewer starts.</summary>
    public static Viewer3DM Installed;

    private RenvaLio.Mapping3D.SDK.SDKViewerHost host;
    /// <summary>The app state that the application gave at the start.</summary>
    public String appState;
    public volatile bool connected;
    public readonly AList<MapObject> footprints = new AList<MapObject>(MapObject.TYPE);
    public readonly AList<MapObject> fieldOfViews = new AList<MapObject>(MapObject.TYPE);
    public readonly AList<MapObject> globals = new AList<MapObject>(MapObject.TYPE);
    public readonly AList<MapObject> overlays = new AList<MapObject>(MapObject.TYPE);
    public volatile MeasureState measureState;
    public volatile Coordinate focusPosition, pickPosition;

    internal void start(RenvaLio.Mapping3D.SDK.SDKViewerHost host, String appState)
    {
      this.host = host;
      this.appState = appState;
      connected = true;
    }

    public void signal(String name, Object value) { host.deliver(name, value); }

    /// <summary>The footprints whose box meets the asked bounds.</summary>
    public Promise<AList<MapObject>> getFootprints2D(Bounds bounds, double scale)
    {
      AList<MapObject> found = new AList<MapObject>(MapObject.TYPE);
      foreach (MapObject footprint in footprints.toArray())
      {
        Bounds box = new Bounds(bounds.crs);
        if (footprint.spatialPoint != null) box.addXY(footprint.spatialPoint.x, footprint.spatialPoint.y);
        foreach (CoordinatePath path in new[] { footprint.spatialLine, footprint.spatialArea })
          if (path != null)
            foreach (CoordinatePart part in path.parts.toArray())
              foreach (Coordinate c in part.points.toArray()) box.addXY(c.x, c.y);
        if (box.minX <= bounds.maxX && box.maxX >= bounds.minX && box.minY <= bounds.maxY && box.maxY >= bounds.minY) found.add(footprint);
      }
      return new Promise<AList<MapObject>>(found);
    }

    public AList<MapObject> getFieldOfViews2D() { return fieldOfViews; }
    public AList<MapObject> getGlobals() { return globals; }
    public MeasureState getMeasureState() { return measureState; }
    public void addOverlayObjects(AList<MapObject> mapObjects) { foreach (MapObject o in mapObjects.toArray()) overlays.add(o); }
    public void clearOverlayObjects() { overlays.clear(); }
    public void setFocusPosition(Coordinate position) { focusPosition = position; }
    public void setPickPosition(Coordinate position) { pickPosition = position; }
  }
}

namespace RenvaLio.Mapping3D.SDK
{
  public interface SDKViewerApplication3DM { String GetApplicationName(); }

  /// <summary>Starts the viewer and hands its signals to the application's On... methods of the same names.</summary>
  public class SDKViewerHost
  {
    private readonly SDKViewerApplication3DM application;
    private readonly String appState;
    private Viewer3DM viewer;

    public SDKViewerHost(SDKViewerApplication3DM application, String appState)
    {
      this.application = application;
      this.appState = appState;
    }

    /// <summary>Starts the installed viewer with the app state.</summary>
    public void StartViewer()
    {
      viewer = Viewer3DM.Installed;
      if (viewer != null) viewer.start(this, appState);
    }

    public bool hasViewerConnection() { return viewer != null && viewer.connected; }
    public bool isViewerReady() { return hasViewerConnection(); }
    public Viewer3DM GetViewer() { return viewer; }

    /// <summary>onFootprintsChanged goes to OnFootprintsChanged, with the signal's one value.</summary>
    internal void deliver(String signal, Object value)
    {
      MethodInfo handler = application.GetType().GetMethod("O" + signal.Substring(1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      handler.Invoke(application, new[] { value });
    }
  }
}
