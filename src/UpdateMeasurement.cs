/*
 * Polls the viewer's measurement and saves it as a feature. checkForUpdates starts at most one
 * background fetch at a time, spaced at least 0.1 s from the last change signal and the last
 * request; the fetch stores the measure state, pushes its map objects to the layer and requests a
 * redraw. doSaveMeasurement uses that stored state, not a fresh one. It turns the first map object
 * into geometry for the feature layer selected in the table of contents, fills attributes from
 * configuration defaults and then from the measure properties, and stores the feature.
 */
using System;
using System.Threading;

using renvalio.mapping3d.sdk.viewer;

using com.nordenia.tool.message;

using System.Threading.Tasks;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace plugin_3dm_arcmap
{
  class UpdateMeasurement
  {
    private MapObjectLayer layer;
    private PluginArcMap plugin;

    /// <summary>
    /// updateTime holds the ticks of the last change signal; lastRequestTime holds the ticks when
    /// the last fetch started.
    /// </summary>
    private long updateTime;
    private long lastRequestTime;

    /// <summary>
    /// Set before a fetch is started and cleared by the fetch, so at most one runs at a time.
    /// </summary>
    private bool isUpdating;

    /// <summary>
    /// Last state fetched; doSaveMeasurement reads it, so a save uses the most recently polled
    /// measurement.
    /// </summary>
    private MeasureState measureState;
    private AList<MapObject> mapObjects;

    internal UpdateMeasurement(MapObjectLayer layer, PluginArcMap plugin)
    {
      this.layer = layer;
      this.plugin = plugin;
      this.updateTime = 0;
      this.lastRequestTime = 0;
      this.isUpdating = false;
      this.measureState = null;
      this.mapObjects = null;
    }

    internal void updatedMeasurement()
    {
      this.updateTime = DateTime.Now.Ticks;
    }

    internal void checkForUpdates()
    {
      // A fetch runs only when a change was signalled at or after the last request. Example: a
      // signal at t and a previous request at t − 1 s allow a fetch from t + 0.1 s.
      if (isUpdating) return;

      //if the last update is after the last change to the data, there is no need to update now
      if (lastRequestTime > updateTime) return;

      long now = DateTime.Now.Ticks;

      //impose a minium time between updates
      if (lastRequestTime > 0)
      {
        if (now < lastRequestTime + 1000000) return;//minium wait is 1.000.000 ~ 0.1 second
      }

      //impose a minium time between refreshes of the canvas
      if (updateTime > 0)
      {
        if (now < updateTime + 1000000) return;//minium wait is 1.000.000 ~ 0.1 second
      }

      // Flag and timestamp are set before the task starts, so the next timer tick sees a fetch in
      // progress.
      isUpdating = true;
      lastRequestTime = now;
      Task.Run(() => update());
    }

    private void update()
    {
      if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "update-measurement-task";
      try
      {
        Message.WriteLine("Requesting measurement");

        //read the map objects from the front end
        measureState = plugin.getViewer().getMeasureState();
        // When the viewer returns no state, mapObjects keeps the previous list, and that list is
        // passed to the layer again.
        if (measureState != null) mapObjects = measureState.mapObjects;
        if (mapObjects != null) Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

        //updating is complete
        isUpdating = false;

        //update the map layer with the new objects
        layer.update(mapObjects);

        //ask for a redraw
        plugin.RequestMapUpdate("updated measurement");
      }
      catch (Exception e)
      {
        // Clearing the flag here keeps one failed fetch from blocking later polls.
        Message.WriteLine("Error while updating measurement: " + e);
        isUpdating = false;
      }
    }

    /// <summary>
    /// Converts the text to the field's type and sets it. A null name or value, or a field name not
    /// in the class, does nothing. Integer fields parse as double and truncate toward zero, so
    /// "3.7" gives 3 and "-2.5" gives -2. Text that doesn't parse throws out of the save.
    /// </summary>
    private static void setAttribute(ESRI.ArcGIS.Geodatabase.IFeature feature, ESRI.ArcGIS.Geodatabase.IFields attributeFields, String propertyName, String propertyValue)
    {
      if (propertyName == null) return;
      if (propertyValue == null) return;

      int ix = attributeFields.FindField(propertyName);
      if (ix < 0) return;

      ESRI.ArcGIS.Geodatabase.IField field = attributeFields.get_Field(ix);
      
      Message.WriteLine("Found attribute '" + field.Name + "' type " + field.Type + " for value '" + propertyValue + "'");

      Object value = null;

      if (field.Type == ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString)
      {
        value = propertyValue;
      }
      else if (field.Type == ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble)
      {
        value = System.Convert.ToDouble(propertyValue);
      }
      else if (field.Type == ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle)
      {
        value = System.Convert.ToSingle(propertyValue);
      }
      else if (field.Type == ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger)
      {
        value = (int)System.Convert.ToDouble(propertyValue);
      }
      else if (field.Type == ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger)
      {
        value = (int)System.Convert.ToDouble(propertyValue);
      }
      else Message.WriteLine("Attribute type not supported");
      
      if (value != null)
      {
        feature.set_Value(ix, value);
      }
    }

    /// <summary>
    /// Order matters: geometry is checked before CreateFeature, so an unsuitable layer or
    /// measurement leaves no feature behind.
    /// </summary>
    internal void doSaveMeasurement()
    {
      Message.WriteLine("Adding the measurement to the current layer");

      if (measureState == null)
      {
        Message.WriteLine("There is no current measurement");
        return;
      }

      if (measureState.properties != null)
      {
        Message.WriteLine("The properties of the measurement are:");
        for (int i = 0; i < measureState.properties.size(); i++)
        {
          MeasureProperty property = measureState.properties.get(i);
          if (property.name != null) Message.WriteLine(">name: '" + property.name + "'");
          if (property.label != null) Message.WriteLine(">label: '" + property.label + "'");
          if (property.value != null) Message.WriteLine(">value: '" + property.value + "'");
          if (property.unit != null) Message.WriteLine(">unit: '" + property.unit + "'");
        }
      }

      IFeatureLayer featureLayer = plugin.getSelectedFeatureLayer();

      if (featureLayer == null)
      {
        Message.WriteLine("There is no single selected layer to add to");
        return;
      }

      Message.WriteLine("Found feature layer '" + featureLayer.Name + "'");

      IFeatureClass featureClass = featureLayer.FeatureClass;

      // The shape field is looked up for its geometry definition, which gives HasZ and the layer's
      // spatial reference.
      int ix = featureClass.FindField(featureClass.ShapeFieldName);
      IField geometryField = featureClass.Fields.get_Field(ix);
      
      esriGeometryType geometryType = featureLayer.FeatureClass.ShapeType;
      IGeometry geometry = null;
      if (measureState.mapObjects.size() < 1)
      {
        Message.WriteLine("The measure state does not have a mapobject");
        return;
      }
      // Only the first map object is saved; any others are ignored.
      MapObject mapObject = measureState.mapObjects.get(0);
      // The layer's shape type picks the builder, and the map object must carry the matching
      // point, line or area.
      if (geometryType == esriGeometryType.esriGeometryPoint)
      {
        if (mapObject.spatialPoint == null)
        {
          Message.WriteLine("Cannot add a non-point measurement to a point layer");
          return;
        }
        Message.WriteLine("Creating a point geometry");
        geometry = MapObjects.getPointGeometry(mapObject, geometryField.GeometryDef.HasZ);
      }
      if (geometryType == esriGeometryType.esriGeometryPolyline)
      {
        if (mapObject.spatialLine == null)
        {
          Message.WriteLine("Cannot add a non-line measurement to a line layer");
          return;
        }
        Message.WriteLine("Creating a line geometry");
        geometry = MapObjects.getLineGeometry(mapObject, geometryField.GeometryDef.HasZ, false);
      }
      if (geometryType == esriGeometryType.esriGeometryPolygon)
      {
        if (mapObject.spatialArea == null)
        {
          Message.WriteLine("Cannot add a non-area measurement to an area layer");
          return;
        }
        Message.WriteLine("Creating an area geometry");
        geometry = MapObjects.getAreaGeometry(mapObject, geometryField.GeometryDef.HasZ);
      }

      // Geometry stays null for any shape type other than point, polyline or polygon.
      if (geometry == null)
      {
        Message.WriteLine("The current layer geometry is neither point, line or polygon but " + geometryType);
        return;
      }

      ISpatialReference sr = geometryField.GeometryDef.SpatialReference;

      Message.WriteLine("Projecting geometry to feature spatial reference " + sr.FactoryCode);

      // Projected to the layer's spatial reference so the stored shape matches the feature class.
      geometry.Project(sr);

      Message.WriteLine("Creating new feature");
      Message.WriteLine("Layer has Z? " + geometryField.GeometryDef.HasZ);
      Message.WriteLine("Layer has M? " + geometryField.GeometryDef.HasM);

      ESRI.ArcGIS.Geodatabase.IFeature newFeature = featureClass.CreateFeature();

      Message.WriteLine("Setting geometry");
      newFeature.Shape = geometry;

      Message.WriteLine("Setting attributes");
      ESRI.ArcGIS.Geodatabase.IFields attributeFields = featureClass.Fields;

      // Re-read on every save, so edits to the file apply without a restart. Substring(24) drops
      // the 24-character prefix: "default.attribute.value.Status" names field "Status".
      AMap<String> config = plugin.readConfigurationFile();
      foreach (String key in config.listKeys().toArray())
      {
        if (key.StartsWith("default.attribute.value."))
        {
          String propertyName = key.Substring(24).Trim();
          String propertyValue = config.get(key);
          Message.WriteLine("Applying default attribute '" + propertyName + "' value '" + propertyValue + "'");
          setAttribute(newFeature, attributeFields, propertyName, propertyValue);
        }
      }

      // Applied after the defaults, so a measure property naming the same field with a non-null
      // value replaces the default.
      if (measureState.properties != null)
      {
        for (int i = 0; i < measureState.properties.size(); i++)
        {
          MeasureProperty property = measureState.properties.get(i);
          Message.WriteLine("Applying mesure property '" + property.name + "' value '" + property.value + "'");
          setAttribute(newFeature, attributeFields, property.name, property.value);
        }
      }

      Message.WriteLine("Adding the new feature to the layer");

      // The feature is written only here; an exception from an earlier step leaves it unstored.
      newFeature.Store();
      Message.WriteLine("Added the new feature to the layer");

      plugin.RequestMapUpdate("added the measurement as a new feature");
    }
  }
}
