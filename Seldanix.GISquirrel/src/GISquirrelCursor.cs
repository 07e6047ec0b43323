/*
 * Feeds geodatabase rows from an external database query to the ArcObjects plug-in cursor
 * interface. The constructor builds a select list and, unless the evaluation time has elapsed,
 * opens a connection and reader, then moves to the first row. The host then calls QueryValues and
 * QueryShape to copy the current row's attributes and WKB geometry, and NextRecord to advance.
 * NextRecord throws CursorEndException when no rows remain, closing the reader and connection.
 * _isFinished is the state shared by these methods, making them return -1 or an empty geometry
 * after the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Failures in QueryValues and QueryShape are absorbed into -1 or an empty geometry, while the
    /// end of the data is signalled by throwing.
    /// </summary>
    internal class GISquirrelCursor : IPlugInCursorHelper
    {
        /// <summary>
        /// Reader column positions: the id column comes first and the geometry second, as passed to
        /// BuildSelectList and read by CreateGeometryFromWkb.
        /// </summary>
        private const int ID_COLUMN_ORDINAL = 0, GEOM_COLUMN_ORDINAL = 1;
        private const string ESRI_SHAPE_LENGTH_FIELD = "SHAPE_Length";
        private const string ESRI_SHAPE_AREA_FIELD = "SHAPE_Area";
        private bool _isFinished;
        /// <summary>
        /// Host-supplied map over the buffer's fields; an entry equal to -1 marks a field that
        /// QueryValues skips.
        /// </summary>
        private Array _fieldMap;

        private IFields _fields;
        private IDataReader _dataReader;
        private DbFeatureClass _dbFeatureClass;
        private DbBaseClass _db;

        private IWkb _wkb;

        /// <summary>
        /// When no reader is opened, the first NextRecord call marks the cursor finished and throws
        /// CursorEndException, which is swallowed here, so an elapsed evaluation yields a cursor
        /// that is finished from the start.
        /// </summary>
        public GISquirrelCursor(IFields fields, IFIDSet oids, Array fieldMap, IEnvelope queryEnv, DbFeatureClass dbFeatureClass, string whereClause)
        {
            try
            {
                _isFinished = false;
                _fields = fields;
                _fieldMap = fieldMap;
                _dbFeatureClass = dbFeatureClass;

                var fieldsToSelect = GetSelectFields(fields, fieldMap, _dbFeatureClass.ConnectionFile);

                if (!Licence.Instance.EvaluationTimeElapsed)
                {
                    _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);

                    _db.OpenConnection();

                    _dataReader = _db.ReadData(dbFeatureClass, fieldsToSelect, queryEnv, oids, whereClause);
                }

                // Positions the reader on the first row, so QueryValues and QueryShape can read it
                // before any NextRecord call.
                NextRecord();
            }
            catch (CursorEndException)
            {
            }
            catch (Exception)
            {
                // A failed query is reported to the caller, after closing what was opened for it.
                if (_dataReader != null)
                {
                    _dataReader.Close();
                }
                if (_db != null)
                {
                    _db.CloseConnection();
                }
                throw;
            }
        }

        /// <summary>
        /// Copies the current row's attributes into the buffer and returns its object id, or
        /// returns -1 when the cursor is finished or any step throws.
        /// </summary>
        public int QueryValues(IRowBuffer row)
        {
            try
            {
                if (_isFinished)
                {
                    return -1;
                }

                // Buffer fields 0 and 1 are never written by this loop; the object id is returned
                // rather than stored.
                for (int i = 2; i < _fieldMap.GetLength(0); i++)
                {
                    if (!_fieldMap.GetValue(i).Equals(-1))
                    {
                        var field = row.Fields.Field[i];

                        if (field.Editable)
                        {
                            // Columns are looked up by the field's alias name, so a missing column
                            // throws and the whole call returns -1. A database null is written
                            // only to nullable fields; otherwise, and for field types not listed
                            // below, the buffer keeps its previous value.
                            if (!(_dataReader[field.AliasName] is DBNull))
                            {
                                switch (field.Type)
                                {
                                    case esriFieldType.esriFieldTypeSmallInteger:
                                        row.Value[i] = Convert.ToInt16(_dataReader[field.AliasName]);
                                        break;
                                    case esriFieldType.esriFieldTypeInteger:
                                        row.Value[i] = Convert.ToInt32(_dataReader[field.AliasName]);
                                        break;
                                    case esriFieldType.esriFieldTypeSingle:
                                        row.Value[i] = Convert.ToSingle(_dataReader[field.AliasName]);
                                        break;
                                    case esriFieldType.esriFieldTypeDouble:
                                        row.Value[i] = Convert.ToDouble(_dataReader[field.AliasName]);
                                        break;
                                    case esriFieldType.esriFieldTypeString:
                                        row.Value[i] = _dataReader[field.AliasName];
                                        break;
                                    case esriFieldType.esriFieldTypeDate:
                                        var value = _dataReader[field.AliasName];
                                        if (value is DateTimeOffset)
                                        {
                                            // The offset is dropped by taking the UTC ticks, so
                                            // 10:00 at +02:00 is stored as 08:00 with no kind
                                            // attached.
                                            row.Value[i] = new DateTime(((DateTimeOffset)value).UtcTicks);
                                        }
                                        else
                                        {
                                            row.Value[i] = Convert.ToDateTime(value);
                                        }
                                        break;
                                    case esriFieldType.esriFieldTypeOID:
                                        row.Value[i] = Convert.ToInt32(_dataReader[field.AliasName]);
                                        break;
                                    case esriFieldType.esriFieldTypeGUID:
                                        var myUuid = (Guid)(_dataReader[field.AliasName]);
                                        // The "B" format writes the GUID inside braces, with
                                        // hyphens.
                                        row.Value[i] = myUuid.ToString("B");
                                        break;
                                    case esriFieldType.esriFieldTypeGlobalID:
                                        row.Value[i] = _dataReader[field.AliasName];
                                        break;
                                    case esriFieldType.esriFieldTypeXML:
                                        row.Value[i] = _dataReader[field.AliasName];
                                        break;
                                }
                            }
                            else if (field.IsNullable)
                            {
                                row.Value[i] = System.DBNull.Value;
                            }
                        }
                    }
                }

                // The id is read by the feature class's id column name, whatever the field map
                // holds.
                var objectId = Convert.ToInt32(_dataReader[_dbFeatureClass.IdColumn]);
                return objectId;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Loads the current row's geometry into the host's object and leaves that object empty
        /// once the cursor is finished or decoding fails; a null geometry is ignored.
        /// </summary>
        public void QueryShape(IGeometry geometry)
        {
            try
            {
                if (geometry == null) { return; }

                if (_isFinished)
                {
                    geometry.SetEmpty();
                }
                else
                {
                    CreateGeometryFromWkb(geometry);
                }
            }
            catch (Exception)
            {
                geometry.SetEmpty();
            }
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        /// <summary>
        /// The debugger attributes stop the debugger from stepping into this method, which throws
        /// as the normal way of ending the data.
        /// </summary>
        [DebuggerHidden]
        [DebuggerNonUserCode]
        public void NextRecord()
        {
            // No reader is opened once the evaluation time has elapsed, so each call then ends the
            // cursor by throwing.
            if (_dataReader == null)
            {
                _isFinished = true;
                throw new CursorEndException();
            }

            // Once a reader has been exhausted, further calls return quietly instead of throwing
            // again.
            if (_isFinished) return;

            // The reader and connection are closed as soon as Read reports no more rows, so ending
            // the cursor releases them.
            if (!_dataReader.Read())
            {
                _dataReader.Close();
                _db.CloseConnection();
                _isFinished = true;

                throw new CursorEndException();
            }
        }

        /// <summary>
        /// Asks the database layer for the columns matching the field map, creating _db first if
        /// none exists; any error gives an empty list.
        /// </summary>
        private List<string> GetSelectFields(IFields fields, Array fieldMap, ConnectionFile connectionFile)
        {
            try
            {
                if (_db == null)
                {
                    _db = DbFactory.CreateDb(connectionFile);
                }

                return _db.BuildSelectList(fieldMap, fields, _dbFeatureClass, ID_COLUMN_ORDINAL, GEOM_COLUMN_ORDINAL, ESRI_SHAPE_LENGTH_FIELD, ESRI_SHAPE_AREA_FIELD);
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private void CreateGeometryFromWkb(IGeometry geometry)
        {
            byte[] buffer = null;

            try
            {
                // GetBytes with a null buffer returns the column's total length, which sizes the
                // buffer for the second call.
                int size = Convert.ToInt32(_dataReader.GetBytes(GEOM_COLUMN_ORDINAL, 0, null, 0, 0));

                buffer = new byte[size];

                _dataReader.GetBytes(GEOM_COLUMN_ORDINAL, 0, buffer, 0, size);

                if (_wkb != geometry)
                {
                    // The geometry passed in is the WKB importer; it is cached until a call passes
                    // another geometry.
                    _wkb = (IWkb)geometry;
                }

                // The byte count and the first array element are passed by reference, which hands
                // the start of the buffer to the COM method.
                _wkb.ImportFromWkb(ref size, ref buffer[0]);

                geometry = EditingUtilities.RepairGeometry(geometry);
            }
            catch
            {
                throw;
            }
        }
    }
}
