/*
 * Writes single-feature edits from ArcGIS into a PostgreSQL table, manages a per-user lock column,
 * reports whether a relation is a table or a view, and bulk-loads rows from ArcGIS feature
 * classes. Every method works on the shared _dbConnection and attaches the shared _dbTransaction
 * to its commands when one is open. UpdateFeature and LoadData start their own ReadCommitted
 * transaction when none is open, end it themselves and reset the field to null, so a caller's
 * transaction is left for the caller to commit. Those two methods also open a closed connection
 * and close it again afterwards. The delete, lock, unlock and type-lookup methods do nothing when
 * the connection is not already open.
 */
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.Geodatabase;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shapes;

namespace Seldanix.GISquirrel
{
  internal partial class DbPgsql : DbBaseClass
  {
    /// <summary>
    /// Updates the row whose id column equals id, or inserts the feature through InsertFeature when
    /// no such row exists. The existence check runs only when tableName is null or empty. A
    /// supplied tableName is used as given, and the row is assumed to exist.
    /// </summary>
    internal override void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate)
    {
      try
      {
        if (_dbConnection != null)
        {
          #region Initialize connection

          #region Initialize variables
          // Captured before any Open call, so the finally block closes only a connection that this
          // method opened.
          var dbConnState = _dbConnection.State;
          #endregion

          #region Open connection if not open
          if ((_dbConnection.State & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
          {
            _dbConnection.Open();
          }
          #endregion
          #endregion

          #region
          bool beginTransaction = false;
          try
          {
            #region Prepare database update command
            GetUpdateFields(dbFClass);

            var dbParams = new DbParametersPgsql(this, dbFClass);
            using (var command = _dbConnection.CreateCommand())
            {
              #region Initialize transaction
              // A transaction already open on the connection is joined and left for its owner to
              // end. Only a transaction begun here is committed or rolled back by this method.
              if (_dbTransaction == null)
              {
                _dbTransaction = _dbConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                beginTransaction = true;
              }
              command.Transaction = _dbTransaction;
              #endregion

              #region Create parameters

              #region Find out if feature exists
              command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
              string whereClause = string.Format("WHERE {0} = {1}", QuoteIdentifier(dbFClass.IdColumn), ParameterName(dbFClass.IdColumn));
              int cnt = 1;
              // With a supplied tableName, cnt keeps its starting value of 1, so the UPDATE branch
              // is taken without a lookup.
              if (string.IsNullOrEmpty(tableName))
              {
                tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource);
                command.CommandText = "SELECT COUNT(*) AS N FROM " + tableName + " " + whereClause;
                command.Parameters.AddWithValue(ParameterName(dbFClass.IdColumn), id);
                cnt = Convert.ToInt32(command.ExecuteScalar());
                // The id parameter is removed so the same command can be refilled with the UPDATE
                // parameters.
                command.Parameters.Clear();
              }
              #endregion

              #region Insert or update feature
              if (cnt == 0)
              {
                // This call is not given this command. Insert parameters and text are built by
                // InsertFeature.
                InsertFeature(dbFClass, null, feature, false, null, esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
              }
              else
              {
                AddParametersToFeatureCommand(command, dbParams, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEdeditedBy, insertLastEditedDate);
                // UpdateFields(null) supplies the SET list for the parameters added on the line
                // before, and the WHERE clause reuses the id parameter name added next.
                command.CommandText = "UPDATE " + tableName + " SET " + dbParams.UpdateFields(null) + " " + whereClause;
                command.Parameters.Add(new Npgsql.NpgsqlParameter(ParameterName(dbFClass.IdColumn), id));
                command.ExecuteNonQuery();
              }
              // A transaction begun here is committed after the insert or update succeeds and is
              // cleared, so later calls start their own.
              if (beginTransaction)
              {
                _dbTransaction.Commit();
                _dbTransaction = null;
              }
              #endregion
              #endregion
            }
            #endregion
          }
          catch (Exception ex)
          {
            // When this method owns the transaction, an error is rolled back and rethrown.
            // Otherwise it is rethrown as a plain Exception that carries only the message, so the
            // original type and stack trace are lost.
            if (beginTransaction && _dbTransaction != null)
            {
              #region Rollback transaction
              // Errors from Rollback are swallowed so that the bare throw below rethrows the
              // original exception.
              try
              {
                _dbTransaction.Rollback();
              }
              catch { }
              finally
              {
                _dbTransaction = null;
              }
              #endregion
              throw;
            }
            else
            {
              throw new Exception(ex.Message);
            }
          }
          finally
          {
            #region Close connection if initially closed
            // Closes only when the connection was Closed on entry and is not closed now. A
            // connection that was already open is left open.
            if (dbConnState == System.Data.ConnectionState.Closed && _dbConnection != null && _dbConnection.State != System.Data.ConnectionState.Closed)
            {
              _dbConnection.Close();
            }
            #endregion
          }
          #endregion
        }
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Deletes the row with the given id. When the connection is not open the method returns
    /// without doing anything and opens nothing. Without a shared transaction the statement runs on
    /// its own and PostgreSQL commits it at once.
    /// </summary>
    internal override void DeleteFeature(DbFeatureClass dbFClass, int id)
    {
      try
      {
        if (_dbConnection != null && (_dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
        {
          using (var command = _dbConnection.CreateCommand())
          {
            command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
            string idFieldParameter = ParameterName(IdColumnName);
            // The WHERE column comes from dbFClass.IdColumn, while the parameter name is built
            // from IdColumnName. The same string is then used for the parameter below, so the two
            // match.
            command.CommandText = "DELETE FROM " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource) + " WHERE " + QuoteIdentifier(dbFClass.IdColumn) + " = " + idFieldParameter;
            command.Parameters.Add(new Npgsql.NpgsqlParameter(idFieldParameter, id));
            if (_dbTransaction != null) command.Transaction = _dbTransaction;
            command.ExecuteNonQuery();
          }
        }
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Stamps the lock column with UserName on the listed ids and returns the number of rows
    /// changed. It returns -1 when the connection is not open.
    /// </summary>
    internal override int LockSelectedFeatures(DbFeatureClass dbFClass, string featureList)
    {
      try
      {
        if (_dbConnection != null && (_dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
        {
          using (var command = _dbConnection.CreateCommand())
          {
            string userNameParamName = ParameterName("userName");
            string featListParamName = ParameterName("featureList");
            command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
            // A row is taken only if its lock column is NULL or empty, which coalesce treats
            // alike, or already holds this user's name. Rows locked by another user are left alone
            // and are not counted.
            command.CommandText = "UPDATE " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource) + " SET " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = " + userNameParamName + " WHERE " + QuoteIdentifier(dbFClass.IdColumn) + " = ANY(" + featListParamName + ") AND (coalesce(" + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + ",'') = '' OR " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = " + userNameParamName + ")";
            command.Parameters.Add(new Npgsql.NpgsqlParameter(userNameParamName, UserName));
            // featureList is a comma-separated list of integer ids. For example, "3,,7" becomes
            // the array [3, 7] because empty entries are dropped. Text that int.Parse cannot read,
            // such as "3, 7" with a space, throws before the command runs. The array is bound to
            // ANY(...).
            command.Parameters.Add(new Npgsql.NpgsqlParameter(featListParamName, featureList.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(oid => int.Parse(oid)).ToArray()));
            if (_dbTransaction != null) command.Transaction = _dbTransaction;
            // The count includes rows that were already locked by this user, because the update
            // also matches them.
            return command.ExecuteNonQuery();
          }
        }
        return -1;
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Locks every row of the table for UserName, using the same rule as LockSelectedFeatures but
    /// with no id filter. It returns the number of rows set, or -1 when the connection is not open.
    /// </summary>
    internal override int LockAllFeatures(DbFeatureClass dbFClass)
    {
      try
      {
        if (_dbConnection != null && (_dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
        {
          using (var command = _dbConnection.CreateCommand())
          {
            command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
            string userNameParamName = ParameterName("userName");
            command.CommandText = "UPDATE " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource) + " SET " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = " + userNameParamName + " WHERE (coalesce(" + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + ",'') = '' OR " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = " + userNameParamName + ")";
            command.Parameters.Add(new Npgsql.NpgsqlParameter(userNameParamName, UserName));
            if (_dbTransaction != null) command.Transaction = _dbTransaction;
            return command.ExecuteNonQuery();
          }
        }
        return -1;
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Clears the lock column on the rows held by UserName only. Locks of other users are
    /// untouched, and nothing happens when the connection is not open.
    /// </summary>
    internal override void UnlockUsersFeatures(DbFeatureClass dbFClass)
    {
      try
      {
        if (_dbConnection != null && (_dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
        {
          using (var command = _dbConnection.CreateCommand())
          {
            command.CommandTimeout = Properties.Settings.Default.CommandTimeout;
            string userNameParamName = ParameterName("userName");
            command.CommandText = "UPDATE " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource) + " SET " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = NULL WHERE " + QuoteIdentifier(FormatColumnName(Properties.Resources.LockedByColumn)) + " = " + userNameParamName;
            command.Parameters.Add(new Npgsql.NpgsqlParameter(userNameParamName, UserName));
            if (_dbTransaction != null) command.Transaction = _dbTransaction;
            command.ExecuteNonQuery();
          }
        }
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Looks up the relation's kind in pg_class by schema and name. It returns Table for "r", View
    /// for "v" and "m" (materialized view), and Unknown otherwise.
    /// </summary>
    internal override DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass)
    {
      try
      {
        if (_dbConnection != null && (_dbConnection.State & System.Data.ConnectionState.Open) == System.Data.ConnectionState.Open)
        {
          using (var command = _dbConnection.CreateCommand())
          {
            if (_dbTransaction != null) command.Transaction = _dbTransaction;
            var pSchemaName = new Npgsql.NpgsqlParameter(ParameterName("schemaName"), dbFClass.DataSourceSchema);
            var pTableName = new Npgsql.NpgsqlParameter(ParameterName("tableName"), dbFClass.DataSource);
            command.Parameters.Add(pSchemaName);
            command.Parameters.Add(pTableName);

            command.CommandText = "SELECT c.relkind FROM pg_class c JOIN pg_namespace nsp ON c.relnamespace = nsp.oid WHERE nsp.nspname = " + pSchemaName.ParameterName + " AND c.relname = " + pTableName.ParameterName;

            // relkind is of type "char", which Npgsql reads as a System.Char.
            switch (Convert.ToString(command.ExecuteScalar()))
            {
              // Convert.ToString turns a missing row (a null scalar) into an empty string, and any
              // other relkind matches no case. Both fall through to Unknown.
              case "r":
              {
                return DbFeatureClass.DataSourceTypeEnum.Table;
              }
              case "v":
              case "m":
              {
                return DbFeatureClass.DataSourceTypeEnum.View;
              }
            } 
          }
        }
      }
      catch
      {
        throw;
      }
      // Also reached when the connection is not open.
      return DbFeatureClass.DataSourceTypeEnum.Unknown;
    }

    #region Load table

    /// <summary>
    /// Copies rows from the named ArcGIS feature classes into the target table and returns the
    /// number of rows inserted. It returns -1 when an argument check fails, when the table does not
    /// exist, when no usable target column or field mapping is found, or after any error. Errors
    /// are shown in a message box instead of being thrown. fieldMap maps target column (key) to
    /// source field (value).
    /// </summary>
    internal override int LoadData(DbFeatureClass dbFClass, List<string> sourceFullNames, Dictionary<string, string> fieldMap, string whereClause, ESRI.ArcGIS.esriSystem.IStatusBar statusBar = null)
    {
      if (_dbConnection != null && dbFClass != null && sourceFullNames != null && sourceFullNames.Any())
      {
        // Captured before opening, so the outer finally closes only a connection opened here.
        var dbConnectionState = _dbConnection.State;
        try
        {
          #region Open connection if not open
          if ((dbConnectionState & System.Data.ConnectionState.Open) != System.Data.ConnectionState.Open)
          {
            _dbConnection.Open();
          }
          #endregion

          #region If target table exists
          // When the table does not exist the method skips the load, runs the outer finally and
          // returns -1.
          if(ObjectExistsTransaction(ObjectTypes.Table, dbFClass.DataSourceSchema, dbFClass.DataSource))
          {
          #region Wrap load operation in a transaction
          // True only when no transaction was open, so commit and rollback below apply only to a
          // transaction owned by this method.
          bool beginTransaction = _dbTransaction == null;
          if (beginTransaction) _dbTransaction = _dbConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
          #endregion

          List<IFeatureClass> inputFCs = new List<IFeatureClass>();
            try
          {
            #region Check if the destination columns are updateable
            var destColTypes = new Dictionary<string, NpgsqlDbType>();
            {
              using (var command = _dbConnection.CreateCommand())
              {
                command.Transaction = _dbTransaction;
                string pDataSourceSchema = ParameterName("dataSourceSchema");
                string pDataSource = ParameterName("dataSource");
                // Lists the table's live user columns in column order, leaving out system columns
                // (attnum <= 0), dropped columns and columns whose default starts with nextval.
                // The load never writes sequence-filled columns. Common PostgreSQL type names are
                // renamed to NpgsqlDbType member names, for example int4 to Integer and float8 to
                // Double. Other type names pass through unchanged.
                command.CommandText = "SELECT a.attname AS \"COLUMN_NAME\",CASE WHEN t.typname IN ('int8','bigint','bigserial') THEN 'Bigint' WHEN t.typname IN ('bool','yes_or_no') THEN 'Boolean' WHEN t.typname IN ('bytea','varbit') THEN 'Bytea' WHEN t.typname IN ('char') THEN 'Char' WHEN t.typname IN ('date') THEN 'Date' WHEN t.typname IN ('float8') THEN 'Double' WHEN t.typname IN ('int4','integer','serial') THEN 'Integer' WHEN t.typname IN ('float4') THEN 'Real' WHEN t.typname IN ('int2') THEN 'Smallint' ELSE t.typname END AS \"DATA_TYPE\" FROM pg_attribute a JOIN pg_class c ON a.attrelid = c.oid JOIN pg_namespace n ON c.relnamespace = n.oid JOIN pg_type t ON a.atttypid = t.oid LEFT JOIN pg_attrdef ad ON a.attrelid = ad.adrelid AND a.attnum = ad.adnum WHERE a.attnum > 0 AND NOT a.attisdropped AND NOT coalesce(pg_get_expr(ad.adbin, ad.adrelid),'') ilike 'nextval%' AND n.nspname = " + pDataSourceSchema + " AND c.relname = " + pDataSource + " ORDER BY a.attnum";
                command.Parameters.AddWithValue(pDataSourceSchema, dbFClass.DataSourceSchema);
                command.Parameters.AddWithValue(pDataSource, dbFClass.DataSource);
                
                try
                {
                  using (var rd = command.ExecuteReader())
                  {
                    // The lookup ignores case, so "Integer" and "integer" both resolve; names that
                    // differ only in case (TimestampTZ, TimestampTz) are one entry. Columns
                    // whose type name matches no NpgsqlDbType member are skipped, and those
                    // columns are never filled.
                    var dbType = Enum.GetNames(typeof(NpgsqlDbType)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToDictionary(tn => tn, tn => (NpgsqlDbType)Enum.Parse(typeof(NpgsqlDbType), tn), StringComparer.InvariantCultureIgnoreCase);
                    while (rd.Read())
                    {
                      NpgsqlDbType pType;
                      // For example, a timestamptz column matches the TimestampTz entry because
                      // the lookup ignores case. Rows with a NULL name or type are skipped.
                      if (!rd.IsDBNull(0) && !rd.IsDBNull(1) && dbType.TryGetValue(rd.GetString(1), out pType))
                      {
                        destColTypes.Add(rd.GetString(0), pType);
                      }
                    }
                  }
                }
                catch
                {
                  #region Rollback transaction
                  // After this rollback the field is null, so the outer catch shows its message
                  // without the rolled-back note.
                  if (beginTransaction && _dbTransaction != null)
                  {
                    _dbTransaction.Rollback();
                    _dbTransaction = null;
                  }
                  throw;
                  #endregion
                }
              }
            }

            // No writable column of a known type was found. The transaction begun here is rolled
            // back by the finally block.
            if (!destColTypes.Any())
            {
              return -1;
            }
            #endregion

            #region Determine which fields to fill and what values to write

            // With no map, every writable column is filled from a source field of the same name,
            // for example {"name": "name"}. With a map, an entry such as {"code": ""} is dropped.
            if (fieldMap == null) fieldMap = destColTypes.ToDictionary(ts => ts.Key, ts => ts.Key); //Map all fields
            else fieldMap = fieldMap.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value); //Ignore target fields (Key) for which the source (Value) was not specified

            if (!fieldMap.Any())
            {
              return -1;
            }

            IQueryFilter qryFilter = null;
            if (!string.IsNullOrEmpty(whereClause))
            {
              qryFilter = new QueryFilter();
              qryFilter.WhereClause = whereClause;
            }

            #region Open input feature classes

            // Each name is opened as a catalog object and must resolve to a feature class.
            foreach(var fc in sourceFullNames)
            {
              IGxObject gxObject;
              if(GxGisqConnectionFileFactory.TryOpenCatalogObject(fc, out gxObject))
              {
                var fClass = gxObject.InternalObjectName.Open() as IFeatureClass;
                if (fClass != null)
                {
                  inputFCs.Add(fClass);
                  continue;
                }
              }
              #region Clear list of input feature classes
              // If any source cannot be opened, nothing is loaded from any of them. The loop below
              // then has no input, and the method commits an empty transaction and returns 0.
              inputFCs.Clear();
              break;
              #endregion
            }
            #endregion

            #region Initialize status bar
            Action<string> loadingFrom;
            Action stepLoadBar;
            if (statusBar == null)
            {
              loadingFrom = (s) => { }; //do nothing
              stepLoadBar = () => { }; //do nothing
            }
            else
            {
              // Counts the rows that pass the where clause across all inputs. MaxRange is an int,
              // so a larger total is capped at int.MaxValue.
              long totalRows = inputFCs.Sum(fc => fc.FeatureCount(qryFilter));
              var pBar = statusBar.ProgressBar;
              pBar.MinRange = 0;
              if(totalRows > int.MaxValue)
              {
                pBar.MaxRange = int.MaxValue;
              }
              else
              {
                pBar.MaxRange = Convert.ToInt32(totalRows);
              }
              pBar.StepValue = 1;
              pBar.Show();
              loadingFrom = (s) => { pBar.Message = string.Format("Loading from {0}...", s); };
              stepLoadBar = () => { pBar.Step(); };
            }
            #endregion

            #region Load inserted features
            // Running total of rows affected by every INSERT across all input classes.
            int cnt = 0;
            foreach (var fc in inputFCs)
            {
              loadingFrom(fc.AliasName);
              
              // Keeps only mapped targets that exist in the table, matching names without regard
              // to case, and whose source field exists in this feature class (FindField returns
              // -1 when it is absent).
              var inputInfo = from ts in destColTypes
                              join fm in fieldMap.Select(kv => new { TargetFieldName = kv.Key, SourceFieldName = kv.Value, SourceFieldOrdinal = fc.FindField(kv.Value) })
                              on ts.Key.ToLower() equals fm.TargetFieldName.ToLower()
                              where fm.SourceFieldOrdinal != -1
                              select fm;

              var dbParams = new DbParametersPgsql(this, dbFClass);
              foreach (var fldInf in inputInfo)
              {
                // Only a target name that equals the geometry column exactly, with matching case,
                // gets GeometryFieldType here. Other columns get null for that argument.
                dbParams.AddParameter(fldInf.TargetFieldName, fldInf.SourceFieldName, fldInf.TargetFieldName.Equals(dbFClass.GeometryColumn) ? GeometryFieldType : null);
              }
              // Adds the geometry column when the field map does not give it, so every insert
              // still writes a shape.
              if (!inputInfo.Any(fm => fm.TargetFieldName.Equals(dbFClass.GeometryColumn, StringComparison.CurrentCultureIgnoreCase)))
              {
                dbParams.AddParameter(dbFClass.GeometryColumn, System.Data.DbType.Binary, GeometryFieldType);
              }

              var insertPrms = dbParams.Parameters();
              // Keys parameters by source field ordinal. Two targets read from the same source
              // field collide and make ToDictionary throw.
              var ordPrms = insertPrms.Join(inputInfo, 
                p => p.SourceColumn.ToLower(), 
                fm => fm.TargetFieldName.ToLower(), 
                (p, fm) => new { SourceFieldOrdinal = fm.SourceFieldOrdinal, Parameter = p }).ToDictionary(a => a.SourceFieldOrdinal, a => a.Parameter);
              // The shape parameter whose source column names the geometry column, compared
              // without regard to case. SingleOrDefault throws if more than one parameter matches.
              var geomParam = insertPrms.SingleOrDefault(p => string.Equals(p.SourceColumn, dbFClass.GeometryColumn, StringComparison.CurrentCultureIgnoreCase));


              // A class that has none of the mapped source fields gets no INSERT and adds nothing
              // to the count.
              if (ordPrms.Any())
              {
                using (var command = _dbConnection.CreateCommand())
                {
                  command.CommandText = "INSERT INTO " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource) + " (" + dbParams.Fields() + ") VALUES (" + dbParams.InsertFields() + ")";
                  command.Parameters.AddRange(insertPrms);
                  command.Transaction = _dbTransaction;
                  #region Insert feature
                  IFeature input;
                  IFeatureCursor inCursor = null;
                  try
                  {
                    // A recycling cursor reuses one feature object, so each row's values are
                    // copied into the parameters before the next NextFeature call.
                    inCursor = fc.Search(qryFilter, true);
                    while ((input = inCursor.NextFeature()) != null)
                    {
                      stepLoadBar();
                      foreach(var a in ordPrms)
                      {
                        // Each parameter takes the value at its source field ordinal in the
                        // current feature.
                        a.Value.Value = input.Value[a.Key];
                      }
                      // Runs after the field loop, so a geometry column that is also mapped by
                      // name still receives the converted shape rather than the raw field value.
                      geomParam.Value = GetGeometry(input.Shape); 
                      // Adds the rows affected by this INSERT, normally 1 per input feature.
                      cnt += command.ExecuteNonQuery();
                    }
                  }
                  catch
                  {
                    throw;
                  }
                  finally
                  {
                    #region Release feature cursor

                    // Frees the COM cursor at once instead of waiting for finalization, even when
                    // the insert loop throws.
                    if (inCursor != null) { Marshal.FinalReleaseComObject(inCursor); inCursor = null; };

                    #endregion
                  }
                  #endregion
                }
              }
            }
            #endregion

            // A transaction begun here is committed only after every input class has been loaded,
            // so a failure in any class undoes all of them.
            if (beginTransaction && _dbTransaction != null)
            {
              _dbTransaction.Commit();
              _dbTransaction = null;
            }
            return cnt;
          }
          catch (Npgsql.NpgsqlException npgsqlEx)
          {
            // Any error rolls back a transaction begun here; a caller's transaction is left for
            // the caller to end. The method then returns -1 instead of rethrowing.
            if (beginTransaction && _dbTransaction != null)
            {
              _dbTransaction.Rollback();
              _dbTransaction = null;
              // Rolled back and cleared before the message is shown, and the method goes on to
              // return -1.
              MessageBox.Show("SQL Server error:\n" + npgsqlEx.Message + "\n\nDatabase transaction has been rolled back.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
              MessageBox.Show("SQL Server error:\n" + npgsqlEx.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
          }
          catch (Exception ex)
          {
            if (beginTransaction && _dbTransaction != null)
            {
              _dbTransaction.Rollback();
              _dbTransaction = null;
              MessageBox.Show(ex.Message + "\n\nDatabase transaction has been rolled back.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
              MessageBox.Show("SQL Server error:\n" + ex.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
          }
          finally
          {
            // A transaction begun here and still open (an early return) is ended here.
            if (beginTransaction && _dbTransaction != null)
            {
              _dbTransaction.Rollback();
              _dbTransaction = null;
            }

            #region Release input feature classes

            // Each input feature class is a COM object. All are released whether the load
            // succeeded, returned early or failed.
            if (inputFCs != null)
            {
              while (inputFCs.Any())
              {
                var fc = inputFCs.First();
                inputFCs.RemoveAt(0);
                Marshal.FinalReleaseComObject(fc);
                fc = null;
              }
            };

            #endregion
          }
          }
          #endregion
        }
        #endregion
        catch(Exception ex)
        {
          // Catches failures outside the inner handler, such as opening the connection or checking
          // that the table exists. The method then returns -1.
          MessageBox.Show(ex.Message + "\n\nNo data were written to the database.", Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
          #region Close connection if initially closed
          // Closes only a connection that was Closed on entry. The progress bar is hidden even
          // when loading failed.
          if (dbConnectionState == System.Data.ConnectionState.Closed && _dbConnection != null && _dbConnection.State != System.Data.ConnectionState.Closed)
          {
            _dbConnection.Close();
          }
          #endregion

          if(statusBar != null)
          {
            statusBar.HideProgressBar();
          }
        }
      }
      // Reached after a failed argument check, a missing table or any caught error. Successful
      // loads and the early -1 results return from inside the try.
      return -1;
    }

    #endregion
  }
}
