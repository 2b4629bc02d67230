// Stand-in for ArcMap and the ArcObjects it hands to an add-in (ESRI.ArcGIS.Carto, ArcMapUI,
// Framework) and for the add-in framework (ESRI.ArcGIS.Desktop.AddIns), not the real ones: only the
// members that the add-in calls. ArcMapApplication loads an add-in from its Config.esaddinx, runs a
// UI thread with Windows Forms' synchronization context, draws its focus map there and sends clicks
// to the current tool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
  public enum esriViewDrawPhase { esriViewGeography = 2 }

  public delegate void IActiveViewEvents_AfterDrawEventHandler(IDisplay Display, esriViewDrawPhase phase);

  public interface IActiveViewEvents_Event { event IActiveViewEvents_AfterDrawEventHandler AfterDraw; }

  public interface IActiveView
  {
    IEnvelope Extent { get; set; }
    IDisplay ScreenDisplay { get; }
    void Refresh();
  }

  public interface IMap
  {
    Object FeatureSelection { get; }
    void ClearSelection();
  }

  public interface IFeatureLayer
  {
    String Name { get; }
    IFeatureClass FeatureClass { get; }
  }

  public class FeatureLayerClass : IFeatureLayer
  {
    public String Name { get; set; }
    public IFeatureClass FeatureClass { get; set; }
  }

  /// <summary>The focus map, which is also its active view; Refresh draws it at once.</summary>
  public class MapClass : IMap, IActiveView, IActiveViewEvents_Event
  {
    private readonly DisplayTransformationClass transformation;
    private readonly ScreenDisplayClass display;
    private readonly List<IFeature> selection = new List<IFeature>();

    public MapClass(ISpatialReference spatialReference, int width, int height)
    {
      transformation = new DisplayTransformationClass(spatialReference, width, height);
      display = new ScreenDisplayClass(transformation);
    }

    public event IActiveViewEvents_AfterDrawEventHandler AfterDraw;

    public IEnvelope Extent
    {
      get { return transformation.VisibleBounds; }
      set { transformation.Bounds = value; }
    }

    public IDisplay ScreenDisplay { get { return display; } }

    /// <summary>What the last draw drew.</summary>
    public List<KeyValuePair<ISymbol, IGeometry>> Drawn { get; private set; } = new List<KeyValuePair<ISymbol, IGeometry>>();

    /// <summary>The number of draws so far.</summary>
    public int DrawCount { get; private set; }

    public void Refresh()
    {
      display.Clear();
      // The AfterDraw event is raised once per Refresh, for the geography phase only. ArcMap
      // raises it for each draw phase, such as background, selection and graphics, so handlers
      // here never see the other phases.
      if (AfterDraw != null) AfterDraw(display, esriViewDrawPhase.esriViewGeography);
      Drawn = display.Drawn;
      DrawCount++;
    }

    /// <summary>
    /// The layer argument is ignored, and the feature goes into one map-wide list; ArcMap adds it
    /// to that layer's own selection.
    /// </summary>
    public void SelectFeature(IFeatureLayer layer, IFeature feature) { lock (selection) selection.Add(feature); }

    public Object FeatureSelection { get { lock (selection) return new EnumFeature(selection.ToArray()); } }

    public void ClearSelection() { lock (selection) selection.Clear(); }

    class EnumFeature : IEnumFeature
    {
      private readonly IFeature[] features;
      private int next;
      internal EnumFeature(IFeature[] features) { this.features = features; }
      public void Reset() { next = 0; }
      public IFeature Next() { return next < features.Length ? features[next++] : null; }
    }
  }
}

namespace ESRI.ArcGIS.ArcMapUI
{
  public interface IContentsView { Object SelectedItem { get; } }

  public interface IMxDocument
  {
    IContentsView CurrentContentsView { get; }
    IMap FocusMap { get; }
  }
}

namespace ESRI.ArcGIS.Framework
{
  public interface ICommandItem { }

  public interface ICommandBars { ICommandItem Find(String identifier); }

  public interface IDocument { ICommandBars CommandBars { get; } }

  public interface IApplication
  {
    IDocument Document { get; }
    ICommandItem CurrentTool { get; set; }
  }

  public class ContentsView : IContentsView { public Object SelectedItem { get; set; } }

  public class MxDocument : IMxDocument, IDocument, ICommandBars
  {
    internal readonly Dictionary<String, CommandItem> commands = new Dictionary<String, CommandItem>();
    private readonly ContentsView contentsView = new ContentsView();

    internal MxDocument(MapClass focusMap) { FocusMap = focusMap; }

    public IMap FocusMap { get; private set; }
    public IContentsView CurrentContentsView { get { return contentsView; } }
    public ICommandBars CommandBars { get { return this; } }

    public ICommandItem Find(String identifier)
    {
      CommandItem item;
      return commands.TryGetValue(identifier, out item) ? item : null;
    }

    /// <summary>Selects an item (a layer, say) in the table of contents.</summary>
    public void SelectItem(Object item) { contentsView.SelectedItem = item; }
  }

  class CommandItem : ICommandItem
  {
    internal readonly Object command;
    internal CommandItem(Object command) { this.command = command; }
  }

  /// <summary>ArcMap: one map in a document, the add-ins it loaded and its UI thread.</summary>
  public class ArcMapApplication : IApplication
  {
    private static SynchronizationContext uiThread;
    private readonly MxDocument document;
    private readonly List<Extension> extensions = new List<Extension>();
    private ICommandItem currentTool;

    public ArcMapApplication(MapClass focusMap)
    {
      document = new MxDocument(focusMap);
      lock (typeof(ArcMapApplication))
      {
        if (uiThread != null) return;
        ManualResetEvent ready = new ManualResetEvent(false);
        Thread thread = new Thread(() =>
        {
          uiThread = new WindowsFormsSynchronizationContext();
          SynchronizationContext.SetSynchronizationContext(uiThread);
          ready.Set();
          System.Windows.Forms.Application.Run();
        });
        thread.IsBackground = true;
        thread.Name = "ArcMap UI";
        thread.Start();
        ready.WaitOne();
      }
    }

    public IDocument Document { get { return document; } }
    public MapClass Map { get { return (MapClass)document.FocusMap; } }

    public ICommandItem CurrentTool
    {
      get { return currentTool; }
      set
      {
        if (ToolOf(currentTool) != null) ToolOf(currentTool).Deactivate();
        currentTool = value;
        if (ToolOf(value) != null) ToolOf(value).Activate();
      }
    }

    private static Tool ToolOf(ICommandItem item) { return item == null ? null : ((CommandItem)item).command as Tool; }

    /// <summary>Runs the action on the UI thread and waits for it.</summary>
    private void Invoke(Action action)
    {
      Exception error = null;
      uiThread.Send(delegate { try { action(); } catch (Exception e) { error = e; } }, null);
      if (error != null) throw new TargetInvocationException(error);
    }

    /// <summary>Loads the add-in that the manifest declares: creates its commands and starts its extensions.</summary>
    public void LoadAddIn(String manifest)
    {
      XElement addIn = XDocument.Load(manifest).Root.Element(XName.Get("AddIn", "http://schemas.esri.com/Desktop/AddIns"));
      Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), (String)addIn.Attribute("library")));
      String prefix = (String)addIn.Attribute("namespace") + ".";
      Invoke(() =>
      {
        AddInHost.Application = this;
        foreach (XElement declared in addIn.Descendants())
        {
          String className = (String)declared.Attribute("class");
          if (className == null) continue;
          // Every declared class is created here at load time, and every extension is started
          // below whatever its autoLoad attribute says. ArcMap creates commands on demand and
          // starts only the extensions set to load automatically.
          Object created = Activator.CreateInstance(assembly.GetType(prefix + className, true), true);
          if (created is Extension) extensions.Add((Extension)created);
          else document.commands[(String)declared.Attribute("id")] = new CommandItem(created);
        }
        foreach (Extension extension in extensions) extension.Startup();
      });
    }

    /// <summary>Draws the focus map on the UI thread.</summary>
    public void Draw() { Invoke(Map.Refresh); }

    /// <summary>A click on the map at a pixel, sent to the current tool.</summary>
    public void Click(int x, int y)
    {
      Invoke(() =>
      {
        Tool tool = ToolOf(currentTool);
        if (tool != null) tool.MouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
      });
    }

    public void ClickButton(String id) { Invoke(((ESRI.ArcGIS.Desktop.AddIns.Button)((CommandItem)document.Find(id)).command).Click); }

    public void Shutdown()
    {
      Invoke(() => { foreach (Extension extension in extensions) extension.Shutdown(); });
    }
  }
}

namespace ESRI.ArcGIS.Desktop.AddIns
{
  /// <summary>The application that loaded the add-in.</summary>
  public static class AddInHost
  {
    public static ESRI.ArcGIS.Framework.IApplication Application { get; internal set; }
  }

  public abstract class Extension
  {
    protected virtual void OnStartup() { }
    protected virtual void OnShutdown() { }
    internal void Startup() { OnStartup(); }
    internal void Shutdown() { OnShutdown(); }
  }

  public abstract class Button
  {
    protected virtual void OnClick() { }
    internal void Click() { OnClick(); }
  }

  public abstract class Tool
  {
    public Cursor Cursor { get; set; }
    protected virtual void OnUpdate() { }
    protected virtual void OnActivate() { }
    protected virtual bool OnDeactivate() { return true; }
    protected virtual void OnMouseDown(MouseEventArgs arg) { }
    /// <summary>
    /// In this stub OnUpdate runs only here, once after OnActivate. ArcMap calls OnUpdate again and
    /// again to refresh the command's state.
    /// </summary>
    internal void Activate() { OnActivate(); OnUpdate(); }
    /// <summary>
    /// The bool that OnDeactivate returns is dropped, so the CurrentTool setter switches tools even
    /// when it is false. ArcMap keeps a tool active when its deactivation returns false.
    /// </summary>
    internal void Deactivate() { OnDeactivate(); }
    internal void MouseDown(MouseEventArgs arg) { OnMouseDown(arg); }
  }
}
