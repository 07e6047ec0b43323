using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Seldanix.GISquirrel
{
  internal class GISquirrelDataset : IPlugInDatasetHelper2, IPlugInDatasetHelper, IPlugInDatasetInfo, IPlugInFastRowCount, IPlugInFileOperations, IPlugInIndexInfo, IPlugInIndexManager
  {
    private IEnvelope _bounds;
    private DbFeatureClass _dbFeatureClass;
    private IFields _fields;

    public GISquirrelDataset(ConnectionFile connectionFile, string dbFeatureClassName)
    {
      try
      {
        _dbFeatureClass = new DbFeatureClass(connectionFile, dbFeatureClassName);
      }
      catch
      {
        throw;
      }
    }

    public GISquirrelDataset(DbFeatureClass dbFClass)
    {
      if (dbFClass == null)
      {
        throw new ArgumentNullException("dbFClass");
      }
      _dbFeatureClass = dbFClass;
    }

    #region IPlugInDatasetHelper2 Members

    public string LocalDatasetName
    {
      get { return _dbFeatureClass.Name; }
    }

    public string ShapeFieldName
    {
      get { return "Shape"; }
    }

    /// <summary>
    /// Geodatabase type - esriFeatureClass
    /// </summary>
    public esriDatasetType DatasetType
    {
      get { return esriDatasetType.esriDTFeatureClass; }
    }

    public esriGeometryType GeometryType
    {
      get { return _dbFeatureClass.GeometryType; }
    }

    /// <summary>
    /// Each dataset exposes exactly one class, so every name maps to index 0.
    /// </summary>
    public int get_ClassIndex(string Name)
    {
      return 0; //There's only one Esri feature class for each Esri dataset, and it has a 0 index.
    }

    /// <summary>
    /// Unqualified name of the dataset.
    /// </summary>
    /// <param name="Index">Index of the Esri feature class.</param>
    public string get_ClassName(int Index)
    {
      return _dbFeatureClass.Name;
    }

    public int get_OIDFieldIndex(int ClassIndex)
    {
      return 0;   //OID is always the first field.
    }

    public int get_ShapeFieldIndex(int ClassIndex)
    {
      return 1; //Shape is always the first field after the OID field.
    }

    public IEnvelope Bounds
    {
      get
      {
        try
        {
          // The extent is queried once and cached for the life of this object, so later changes to
          // the table are not reflected.
          if (_bounds == null)
          {
            IEnvelope bounds = new EnvelopeClass();
            bounds.SpatialReference = _dbFeatureClass.SpatialReference;
            DbBaseClass db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
            db.OpenConnection();
            var envelope = db.Envelope(_dbFeatureClass);
            db.CloseConnection();
            bounds.PutCoords(envelope.XMin, envelope.YMin, envelope.XMax, envelope.YMax);
            _bounds = bounds;
          }
          // A clone is returned because callers such as FetchByEnvelope project the envelope in
          // place; handing out the cached one would corrupt later reads.
          return (IEnvelope)((IClone)_bounds).Clone();
        }
        catch
        {
          throw;
        }
      }
    }


    /// <summary>
    /// Properly implemented Esri Feature Classes can have more than one ESRI Feature Class and 
    /// therefore different list of fields. This method should return the number of feature classes
    /// defined in this plugin dataset.
    /// </summary>
    public int ClassCount
    {
      get { return 1; }
    }

    /// <param name="classIndex">Value between zero and ClassCount.  Was added at ArcGIS10, so plugin
    /// datasources need to implement this method properly to provide support for multiple classes.</param>
    public IFields get_Fields(int classIndex)
    {
      try
      {
        IObjectClassDescription classDescription = new FeatureClassDescriptionClass();
        // Starts from the standard OID and Shape fields so they sit at indexes 0 and 1, as
        // get_OIDFieldIndex and get_ShapeFieldIndex assume.
        _fields = classDescription.RequiredFields;
        IFieldsEdit editFields = _fields as IFieldsEdit;

        DbBaseClass db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
        db.OpenConnection();
        DataView dataView = db.TableColumns(_dbFeatureClass);
        db.CloseConnection();
        
        //Change id field name to id field name of this db class
        for (int i = 0; i < editFields.FieldCount; i++)
        {
          var editField = (IFieldEdit2)editFields.get_Field(i);
          if (editField.Type == esriFieldType.esriFieldTypeOID)
          {
            editField.Name = _dbFeatureClass.IdColumn;
            break;
          }
        }
        List<string> columnNames = new List<string>();
        // Add additional fields to the fields collection
        for (int i = 0; i < dataView.Count; i++)
        {
          DataRow row = dataView[i].Row;
          string columnName = row.Field<string>("COLUMN_NAME");
          // Do not add the OID field or the geometry column to the fields collection
          if ((!columnName.Equals(_dbFeatureClass.IdColumn, StringComparison.CurrentCultureIgnoreCase))
              && (!columnName.Equals(_dbFeatureClass.GeometryColumn, StringComparison.CurrentCultureIgnoreCase)))
          {
            IField field = db.GetField(row);
            // A column whose name clashes with a required field keeps its name as the alias and is
            // renamed, e.g. a clash on a name gives name_1, then name_2.
            if (editFields.FindField(columnName) != -1)
            {
              IFieldEdit2 editField = (IFieldEdit2)field;
              editField.AliasName = editField.Name;
              editField.Name = GetUniqueFieldName(editField.Name, _fields);
            }
            // GetField may return null for a column it cannot map, and such columns are left out.
            if (field != null)
            {
              editFields.AddField(field);
              columnNames.Add(columnName);
            }
          }
        }
        // See if this is an empty feature class containing only 'Shape' field.
        _fields = ValidateFields(_fields, columnNames);
        // The geometry definition has to be changed according to the requested classIndex.
        if (DatasetType != esriDatasetType.esriDTTable)
        {
          // The shape field is looked up by the fixed name returned by ShapeFieldName, so the
          // required-fields template must keep that name; a -1 from FindField would make get_Field
          // fail and the whole call returns null.
          IField shapeField = _fields.get_Field(_fields.FindField(ShapeFieldName));
          IFieldEdit fieldEdit = (IFieldEdit)shapeField;
          IGeometryDefEdit geomDefEdit = shapeField.GeometryDef as IGeometryDefEdit;
          geomDefEdit.GeometryType = _dbFeatureClass.GeometryType;
          // get the SpatialReference of the feature class
          ISpatialReference spatialRef = _dbFeatureClass.SpatialReference;
          // setting Z and M attributes of the spatial reference based on the input geometry type
          if (classIndex >= 3 && classIndex <= 5 || classIndex >= 9)
          {
            geomDefEdit.HasM = true; // has Measures
            // This changes the shared spatial reference of the db class itself, so the M and Z
            // domains set here persist for later callers.
            spatialRef.SetMDomain(0, 1000);
          }
          else
          {
            geomDefEdit.HasM = false;
          }
          if (classIndex >= 6)
          {
            geomDefEdit.HasZ = true; //has Altitude
            spatialRef.SetZDomain(0, 1000);
          }
          else
          {
            geomDefEdit.HasZ = false;
          }
          geomDefEdit.SpatialReference = spatialRef;
        }

        return _fields;
      }
      catch (Exception)
      {
        // Any failure is reported as null fields, which also makes the fetch methods fail.
        return null;
      }
    }


    /// <summary>
    /// Empty (pushpin) feature classes containing only Shape field
    /// cannot be validated by the IPlugInDataset::Validate call, which appears  to validate the actually open feature class. 
    /// The work around is to create a new in-memory feature class with same defintion (except for Shape field) and use Field Checker on
    /// that one and update the this _fields member from the validated list. 
    /// </summary>
    /// <returns>IFields</returns>
    private IFields ValidateFields(IFields fields, List<string> columnNames)
    {
      try
      {
        // Only runs when every table column was added, i.e. the count is exactly the columns plus
        // OID and Shape; otherwise the collection is returned unvalidated.
        if (fields.FieldCount != columnNames.Count + 2 /*OID & Shape*/)
          return fields;
        FieldCheckerClass fieldChecker = new FieldCheckerClass();
        IWorkspace memoryWorkspace = (IWorkspace)((IName)((IWorkspaceFactory)new InMemoryWorkspaceFactoryClass()).Create("", "FieldTestWS", null, 0)).Open();
        fieldChecker.ValidateWorkspace = memoryWorkspace;
        IEnumFieldError enumFieldError = null;
        IFields outFields = null;
        fieldChecker.Validate(fields, out enumFieldError, out outFields);
        // Field checker output keeps the input order, so output field i corresponds to
        // columnNames[i - 2] after the OID and Shape fields; the alias keeps the original column
        // name when validation renamed the field.
        for (int i = 2; i < outFields.FieldCount; i++)
          ((IFieldEdit)outFields.get_Field(i)).AliasName = columnNames[i - 2];
        return outFields;
      }
      catch 
      {
        return fields;
      }
    }
    

    /// <summary>
    /// Returns new field name if provided name is already present in the fields collection
    /// </summary>
    private string GetUniqueFieldName(string fieldName, IFields fields)
    {
      int i = 1;
      var re = new Regex(@"_[0-9]+\z");
      while (true)
      {
        if (fields.FindField(fieldName) == -1)
          break;
        // The trailing _digits suffix is stripped before the counter is appended, so a name
        // already ending in _3 becomes _1, _2 and so on instead of piling up suffixes.
        fieldName = re.Replace(fieldName, "") + "_" + i;
        ++i;
      }
      return fieldName;
    }

    public IPlugInCursorHelper FetchAll(int classIndex, string whereClause, object fieldMap)
    {
      try
      {
        IFields fields = get_Fields(classIndex);
        return new GISquirrelCursor(fields, null, (Array)fieldMap, null, _dbFeatureClass, whereClause);
      }
      catch (Exception)
      {
        throw;
      }
    }

    public IPlugInCursorHelper FetchByEnvelope(int classIndex, IEnvelope env, bool strictSearch, string whereClause, object fieldMap)
    {
      try
      {
        if (env != null)
        {
          // Bounds yields a copy, so projecting it here leaves the cached extent untouched. An
          // empty projected extent means nothing can match, and null is returned instead of a
          // cursor.
          IEnvelope filterEnv = Bounds;
          filterEnv.Project(env.SpatialReference);
          if (filterEnv.IsEmpty)
            return null;
        }
        return new GISquirrelCursor(get_Fields(classIndex), null, (Array)fieldMap, env, _dbFeatureClass, whereClause);
      }
      catch (Exception)
      {
        throw;
      }
    }

    public IPlugInCursorHelper FetchByID(int classIndex, int id, object fieldMap)
    {
      try
      {
        FIDSet fidSet = null;
        // A negative id yields a cursor with no id set.
        if (id > -1)
        {
          fidSet = new FIDSetClass();
          fidSet.Add(id);
        }
        return new GISquirrelCursor(get_Fields(classIndex), fidSet, (Array)fieldMap, null, _dbFeatureClass, null);
      }
      catch (Exception)
      {
        throw;
      }
    }

    public IPlugInCursorHelper FetchWithFilter(int classIndex, IEnvelope env,
                      bool strictSearch, string whereClause, IFIDSet fidSet, object fieldMap)
    {
      try
      {
        if (env != null)
        {
          IEnvelope filterEnv = Bounds;
          filterEnv.Project(env.SpatialReference);
          if (filterEnv.IsEmpty)
            return null;
        }
        return new GISquirrelCursor(get_Fields(classIndex), fidSet, (Array)fieldMap, env, _dbFeatureClass, whereClause);
      }
      catch
      {
        throw;
      }
    }

    public int RowCount
    {
      get
      {
        int rowCount = 0;
        try
        {
          DbBaseClass db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
          db.OpenConnection();
          rowCount = db.FeatureCount(_dbFeatureClass);
          db.CloseConnection();
          return rowCount;
        }
        catch (Exception)
        {
          // -1 signals that the count could not be obtained, distinct from an empty table's 0.
          return -1;
        }
      }
    }

    public bool CanCopy()
    {
      return true;
    }

    public bool CanDelete()
    {
      return true;
    }

    public bool CanRename()
    {
      return true;
    }

    public void Copy(string copyName, IWorkspace copyWorkspace)
    {
      try
      {
        var outFc = new DbFeatureClass(new ConnectionFile(GISquirrelUtilities.PathName(copyWorkspace), false));
        try
        {
          outFc.Db.OpenConnection();
          int i = 0;
          string name = copyName;
          List<string> names = outFc.Db.DatasetNames();
          // The layer name gets a numeric suffix until it is unused in the target, e.g. roads,
          // roads_1, roads_2.
          while (names.Contains(name))
            name = string.Format("{0}_{1}", copyName, ++i);
          outFc.Name = name;
          outFc.DataSourceSchema = outFc.Db != null ? outFc.Db.UserDefaultSchema : null;       
          outFc.DataSource = _dbFeatureClass.DataSource;
          i = 0;
          // The underlying table or view name is made unique separately from the layer name,
          // because the two may collide independently in the target schema.
          while (outFc.Db.ObjectExistsTransaction(
            DbBaseClass.ObjectTypes.Both,
            outFc.Db.UnquoteIdentifier(outFc.DataSourceSchema),
            outFc.Db.UnquoteIdentifier(outFc.DataSource)))
          {
            outFc.DataSource = string.Format("{0}_{1}", _dbFeatureClass.DataSource, ++i);
          }
          outFc.EditingGroup = _dbFeatureClass.EditingGroup;  
          outFc.DataSourceType = _dbFeatureClass.DataSourceType; 
          outFc.IdColumn = _dbFeatureClass.IdColumn;
          outFc.GeometryColumn = _dbFeatureClass.GeometryColumn; 
          // A fresh spatial reference is built from the factory code, so the copy does not share
          // the source's reference object, whose domains get_Fields may alter.
          outFc.SpatialReference = _dbFeatureClass.SpatialReference != null ? ArcObjectsUtilitiesClass.CreateSpatialReference(_dbFeatureClass.SpatialReference.FactoryCode) : null; 
          outFc.GeometryType = _dbFeatureClass.GeometryType;
          outFc.SpatialIndexName = _dbFeatureClass.SpatialIndexName;

          var workspaceFactory = Activator.CreateInstance(GISquirrelUtilities.GetWorkspaceType(outFc.ConnectionFile)) as IWorkspaceFactory;
          IFeatureClass sourceFc = ((IFeatureWorkspace)workspaceFactory.OpenFromFile(_dbFeatureClass.ConnectionFile.File, 0)).OpenFeatureClass(_dbFeatureClass.UnqualifiedName);
          IGeoFeatureLayer sourceLayer = new FeatureLayerClass();
          sourceLayer.FeatureClass = sourceFc;
          var vm = new ImportViewModel(GISquirrelExtension.Application, outFc, sourceLayer, false);
          vm.ImportLayer(GISquirrelExtension.Application, outFc, sourceLayer, false, ImportMethodEnum.AllFeatures, true, true);
        }
        catch
        {
        }
        finally
        {
          // The connection is closed even when import fails; errors from the copy are swallowed,
          // so a failed copy leaves no signal.
          outFc.Db.CloseConnection();
        }
      }
      catch
      {
      }
    }

    public void Delete()
    {
      _dbFeatureClass.Db.DeleteFeatureClass(_dbFeatureClass.UnqualifiedName);
    }

    public string Rename(string name)
    {
      string saveName = _dbFeatureClass.UnqualifiedName;
      _dbFeatureClass.Name = name;
      // The old unqualified name is passed so the stored record can be found and updated under the
      // new name.
      _dbFeatureClass.Db.UpdateFeatureClass(_dbFeatureClass, saveName);
      return _dbFeatureClass.Name;
    }

    #endregion

    #region IPlugInDatasetHelper Members

    public IIndexes get_Indexes(int classIndex)
    {
      Dictionary<string, KeyValuePair<bool, string[]>> indexes = _dbFeatureClass.Db.GetIndexes(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
      IIndexes idx = new IndexesClass();
      if (indexes != null && indexes.Any())
      {
        IIndexesEdit idxEdit = idx as IIndexesEdit;
        foreach (var item in indexes)
        {
          IIndex index = new IndexClass();
          IIndexEdit indexEdit = index as IIndexEdit;
          indexEdit.Name = item.Key;
          IFieldsEdit fields = new FieldsClass();
          fields.FieldCount = item.Value.Value.Length;
          int count = 0;
          foreach (var columnName in item.Value.Value)
          {
            // _fields is only set by get_Fields, so index lookup requires get_Fields to have run
            // first on this instance.
            int findIndex = _fields.FindField(columnName);
            if ((findIndex != -1) && (columnName != _dbFeatureClass.GeometryColumn))
            {
              IField field = _fields.get_Field(findIndex);
              fields.set_Field(count++, field);
            }
            else
              fields.FieldCount = fields.FieldCount - 1;
          }
          if (fields.FieldCount > 0)
          {
            indexEdit.Fields = (IFields)fields;
            // The dictionary value's key holds uniqueness and its value holds the column names.
            indexEdit.IsUnique = item.Value.Key;
            idxEdit.AddIndex(index);
          }
        }
      }

      return idx;
    }

    public void AddIndex(int classIndex, IIndex index)
    {

    }

    public void DeleteIndex(int classIndex, IIndex index)
    {

    }

    #endregion
  }
}
