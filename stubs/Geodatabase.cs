// Stand-in for ArcObjects' geodatabase library (ESRI.ArcGIS.Geodatabase), not the real one: feature
// classes held in memory, with typed fields, a shape field and OIDs.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  public enum esriFieldType { esriFieldTypeSmallInteger, esriFieldTypeInteger, esriFieldTypeSingle, esriFieldTypeDouble, esriFieldTypeString, esriFieldTypeGeometry }

  public interface IGeometryDef
  {
    bool HasZ { get; }
    bool HasM { get; }
    ISpatialReference SpatialReference { get; }
  }

  public interface IField
  {
    String Name { get; }
    esriFieldType Type { get; }
    IGeometryDef GeometryDef { get; }
  }

  public interface IFields
  {
    int FindField(String name);
    IField get_Field(int index);
  }

  public interface IDataset { String Name { get; } }

  public interface IFeature
  {
    int OID { get; }
    IFeatureClass Class { get; }
    IGeometry Shape { get; set; }
    void set_Value(int index, Object value);
    void Store();
  }

  public interface IEnumFeature
  {
    void Reset();
    IFeature Next();
  }

  public interface IFeatureClass
  {
    String ShapeFieldName { get; }
    esriGeometryType ShapeType { get; }
    IFields Fields { get; }
    int FindField(String name);
    IFeature CreateFeature();
  }

  public class GeometryDefClass : IGeometryDef
  {
    public bool HasZ { get; set; }
    public bool HasM { get; set; }
    public ISpatialReference SpatialReference { get; set; }
  }

  public class FieldClass : IField
  {
    public String Name { get; set; }
    public esriFieldType Type { get; set; }
    public IGeometryDef GeometryDef { get; set; }
  }

  public class FieldsClass : IFields
  {
    internal readonly List<IField> fields = new List<IField>();
    public int FindField(String name) { return fields.FindIndex(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)); }
    public IField get_Field(int index) { return fields[index]; }
  }

  /// <summary>A feature class in memory: a shape field "Shape", then the given fields.</summary>
  public class FeatureClass : IFeatureClass, IDataset
  {
    private readonly FieldsClass fields = new FieldsClass();
    private int nextOID = 1;
    /// <summary>The stored features.</summary>
    public readonly List<IFeature> Features = new List<IFeature>();

    public FeatureClass(String name, esriGeometryType shapeType, ISpatialReference spatialReference, bool hasZ, params IField[] attributes)
    {
      Name = name;
      ShapeType = shapeType;
      // The shape is field 0 and there is no ObjectID field. A geodatabase feature class also has
      // an OID field, so field indexes here differ from the real ones.
      fields.fields.Add(new FieldClass { Name = ShapeFieldName, Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { HasZ = hasZ, SpatialReference = spatialReference } });
      fields.fields.AddRange(attributes);
    }

    public String Name { get; private set; }
    public String ShapeFieldName { get { return "Shape"; } }
    public esriGeometryType ShapeType { get; private set; }
    public IFields Fields { get { return fields; } }
    public int FindField(String name) { return fields.FindField(name); }
    public IFeature CreateFeature() { return new Feature(this, nextOID++, fields.fields.Count); }
  }

  public class Feature : IFeature
  {
    private readonly FeatureClass featureClass;
    private readonly Object[] values;

    internal Feature(FeatureClass featureClass, int oid, int fieldCount)
    {
      this.featureClass = featureClass;
      OID = oid;
      values = new Object[fieldCount];
    }

    public int OID { get; private set; }
    public IFeatureClass Class { get { return featureClass; } }
    public IGeometry Shape
    {
      get { return (IGeometry)values[0]; }
      set { values[0] = value; }
    }
    /// <summary>
    /// Values are stored without being checked against the field's type. The geodatabase converts
    /// them, or throws when they don't match.
    /// </summary>
    public void set_Value(int index, Object value) { values[index] = value; }
    public Object get_Value(int index) { return values[index]; }
    public void Store() { if (!featureClass.Features.Contains(this)) featureClass.Features.Add(this); }
  }
}
