/*
 * Tests the two commands that move data out of the viewer and back into it. Saving puts a
 * measurement into the map as a feature, and sending puts the map's selection into the viewer as
 * overlays. Each test builds a fresh AddInRun and selects or creates its layers. It then either
 * hands the viewer a measure state and signals it, or selects features and clicks the button. It
 * checks the outcome through the feature class's features or the viewer's overlay list.
 */
using System;
using System.IO;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

namespace plugin_3dm_arcmap.tests
{
  /// <summary>Saving the measurement as a feature, and sending the selection as overlays.</summary>
  public class CommandTests
  {
    // CONFIG_FILENAME as it stands; under Mono a file of that name in the working directory.
    const String ConfigFile = "C:\\plugins\\plugin_arcmap.ini";

    static FeatureClass Layer(AddInRun run, String name, esriGeometryType type, bool hasZ)
    {
      // Each layer is in UTM zone 31N and has a string, an integer and a double field. This lets
      // one measurement test text values, a value that must be cut to a whole number, and a value
      // that comes only from the ini.
      FeatureClass featureClass = new FeatureClass(name, type, AddInRun.UTM31, hasZ,
        new FieldClass { Name = "NAME", Type = esriFieldType.esriFieldTypeString },
        new FieldClass { Name = "COUNT", Type = esriFieldType.esriFieldTypeInteger },
        new FieldClass { Name = "LENGTH", Type = esriFieldType.esriFieldTypeDouble });
      ((MxDocument)run.arcMap.Document).SelectItem(new FeatureLayerClass { Name = name, FeatureClass = featureClass });
      return featureClass;
    }

    /// <summary>Gives the viewer a measurement, lets the add-in fetch it, and saves it.</summary>
    static void Save(AddInRun run, MapObject measured, params MeasureProperty[] properties)
    {
      MeasureState state = new MeasureState();
      state.mapObjects.add(measured);
      foreach (MeasureProperty property in properties) state.properties.add(property);
      // This is the geometry type the add-in should draw for this measurement: a point if there is
      // one, otherwise a line, otherwise an area.
      esriGeometryType drawn = measured.spatialPoint != null ? esriGeometryType.esriGeometryPoint
        : measured.spatialLine != null ? esriGeometryType.esriGeometryPolyline : esriGeometryType.esriGeometryPolygon;
      run.viewer.measureState = state;
      run.viewer.signal("onMeasureStateChanged", null);
      // Save must wait until the add-in has fetched and drawn the new state, or the button would
      // save the previous one. A count of 1 alone cannot tell an earlier measurement from the new
      // one, so the geometry type is checked as well.
      AddInRun.WaitFor(() => run.map.Drawn.Count == 1 && run.map.Drawn[0].Value.GeometryType == drawn);
      run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonSaveMeasurement");
    }

    [Fact]
    public void SavesThePointMeasurementWithDefaultAndMeasuredAttributes()
    {
      // The ini gives defaults for NAME and LENGTH. NAME is also measured, so the test shows
      // whether a measured value overrides the default. LENGTH has no measured value, so it must
      // come from the ini.
      File.WriteAllLines(ConfigFile, new[] { "default.attribute.value.NAME = from the ini", "default.attribute.value.LENGTH=2.5" });
      try
      {
        using (AddInRun run = new AddInRun())
        {
          FeatureClass points = Layer(run, "points", esriGeometryType.esriGeometryPoint, true);
          MapObject point = new MapObject();
          // This is a 3D point, so the saved shape of the Z-aware layer should keep z = 12.5.
          point.spatialPoint = Coordinate.fromXYZ("4326", 3.01, 51.02, 12.5);
          Save(run, point, new MeasureProperty { name = "NAME", value = "measured" }, new MeasureProperty { name = "COUNT", value = "3.7" });

          Feature saved = (Feature)Assert.Single(points.Features);
          IPoint shape = (IPoint)saved.Shape;
          IPoint expected = AddInRun.Project(3.01, 51.02, AddInRun.WGS84, AddInRun.UTM31);
          Assert.Equal(32631, shape.SpatialReference.FactoryCode);
          // The point is projected from WGS 84 into the layer's UTM 31N and compared to three
          // decimals.
          Assert.Equal(expected.X, shape.X, 3);
          Assert.Equal(expected.Y, shape.Y, 3);
          Assert.Equal(12.5, shape.Z);
          Assert.Equal("measured", saved.get_Value(points.FindField("NAME")));
          // The measured "3.7" is expected to be stored as 3 in the integer field, so the fraction
          // is dropped rather than rounded to 4.
          Assert.Equal(3, saved.get_Value(points.FindField("COUNT")));
          Assert.Equal(2.5, saved.get_Value(points.FindField("LENGTH")));
        }
      }
      finally
      {
        File.Delete(ConfigFile);
      }
    }

    /// <summary>An area goes into a polygon layer; a line into a point layer, or no single layer, adds nothing.</summary>
    [Fact]
    public void SavesAnAreaIntoAPolygonLayerAndNothingThatDoesNotFit()
    {
      using (AddInRun run = new AddInRun())
      {
        FeatureClass polygons = Layer(run, "polygons", esriGeometryType.esriGeometryPolygon, false);
        Save(run, AddInRun.Area("area", 3.01, 51.02));
        IGeometryCollection saved = (IGeometryCollection)Assert.Single(polygons.Features).Shape;
        // The ring keeps the four corners that Area gives, with no extra closing point expected.
        Assert.Equal(4, ((IPointCollection)saved.get_Geometry(0)).PointCount);
        Assert.Equal(32631, ((IGeometry)saved).SpatialReference.FactoryCode);

        FeatureClass points = Layer(run, "points", esriGeometryType.esriGeometryPoint, false);
        MapObject line = new MapObject();
        line.spatialLine = AddInRun.Path4326(3.01, 51.02, 3.02, 51.03);
        // A line does not fit a point layer, so nothing may be added to it.
        Save(run, line);
        Assert.Empty(points.Features);

        ((MxDocument)run.arcMap.Document).SelectItem(null);
        // With no layer selected, the same area is not saved anywhere, and the polygon layer keeps
        // its single feature.
        Save(run, AddInRun.Area("area", 3.01, 51.02));
        Assert.Single(polygons.Features);
      }
    }

    static void Select(AddInRun run, String layer, esriGeometryType type, IGeometry shape)
    {
      FeatureClass featureClass = new FeatureClass(layer, type, AddInRun.UTM31, false);
      IFeature feature = featureClass.CreateFeature();
      shape.SpatialReference = AddInRun.UTM31;
      feature.Shape = shape;
      feature.Store();
      // Adds the feature to the map's selection under the layer name, which the overlay ids are
      // made from.
      run.map.SelectFeature(new FeatureLayerClass { Name = layer, FeatureClass = featureClass }, feature);
    }

    static IPoint Point(double x, double y) { return MapObjects.createPoint2D(x, y, AddInRun.UTM31); }

    static T Parts<T>(T collection, params IGeometry[] parts) where T : IGeometryCollection
    {
      // Type.Missing for both the before and after arguments appends each part or point at the
      // end.
      foreach (IGeometry part in parts) collection.AddGeometry(part, Type.Missing, Type.Missing);
      return collection;
    }

    static T Points<T>(T collection, params IPoint[] points) where T : IPointCollection
    {
      foreach (IPoint point in points) collection.AddPoint(point, Type.Missing, Type.Missing);
      return collection;
    }

    /// <summary>The selection goes to the viewer as overlays and is cleared; an empty one clears the overlays.</summary>
    [Fact]
    public void SendsTheSelectionAsOverlays()
    {
      using (AddInRun run = new AddInRun())
      {
        Select(run, "polygons", esriGeometryType.esriGeometryPolygon, Parts(new PolygonClass(), Points(new RingClass(), Point(500000, 5650000), Point(500100, 5650000), Point(500100, 5650100))));
        Select(run, "lines", esriGeometryType.esriGeometryPolyline, Parts(new PolylineClass(), Points(new PathClass(), Point(500000, 5650000), Point(500100, 5650100))));
        Select(run, "points", esriGeometryType.esriGeometryPoint, Point(500000, 5650000));
        Select(run, "multipoints", esriGeometryType.esriGeometryMultipoint, Points(new Multipoint(), Point(500000, 5650000), Point(500100, 5650100)));

        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonAddOverlays");
        // The expected order is the order of selection. A multipoint is split into one overlay per
        // point, with the point's index added after the feature id.
        Assert.Equal(new[] { "polygons#1", "lines#1", "points#1", "multipoints#1#0", "multipoints#1#1" },
          Array.ConvertAll(run.viewer.overlays.toArray(), o => o.objectId));
        MapObject polygon = run.viewer.overlays.get(0);
        // The three ring points are sent as they are, with no closing point expected.
        Assert.Equal(3, polygon.spatialArea.parts.get(0).points.size());
        // Overlays are expected to keep the map's CRS code (32631), not to be turned into 4326.
        Assert.Equal("32631", polygon.spatialArea.crs);
        Assert.Equal(2, run.viewer.overlays.get(1).spatialLine.parts.get(0).points.size());
        // Overlay 4 is the second point of the multipoint, (500100, 5650100).
        Assert.Equal(500100, run.viewer.overlays.get(4).spatialPoint.x);
        // Sending is expected to clear the map's selection.
        Assert.Null(((IEnumFeature)run.map.FeatureSelection).Next());

        run.arcMap.ClickButton("plugin_3dm_arcmap_ButtonAddOverlays");
        // The second click finds an empty selection, and an empty selection is expected to clear
        // all overlays in the viewer.
        Assert.Equal(0, run.viewer.overlays.size());
      }
    }
  }
}
