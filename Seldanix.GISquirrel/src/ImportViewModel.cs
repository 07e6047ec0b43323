/*
 * Copies the features of an ArcGIS layer into a database table described by a DbFeatureClass.
 * Progress is shown either on the ArcMap status bar or through bindable properties of the import
 * window. ImportLayer checks the metadata table, then creates the table, metadata row and
 * attribute domains in one transaction. It then inserts features one by one from a cursor, builds
 * the spatial index, and finally adds the layer to the map or refreshes the catalog. StopCommand
 * and CloseCommand share the _importing and _stopped flags with that loop, and errors go to
 * ErrorList, ErrorMessages and the running ProgressText log.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel {
	[ComVisible(false)]
	public class ImportViewModel : ViewModelBase {

		/// <summary>
		/// Decides the step after import, adding the layer in ArcMap or refreshing the catalog; the
		/// import itself works with the application parameter of ImportLayer.
		/// </summary>
		private IApplication _app = null;
		
		/// <summary>
		/// Used only to find the connection file for the catalog refresh; the import reads the
		/// dbFClass parameter.
		/// </summary>
		private DbFeatureClass _dbFeatureClass = null;
		private IGeoFeatureLayer _geoFeatureLayer = null;
		private bool _addLayerToMap = true;
        /// <summary>
        /// Stays null until the first ImportLayer call.
        /// </summary>
        internal List<string> ErrorList = null;
        /// <summary>
        /// Set true when the loop ended without a stop or evaluation limit, or in batch mode when
        /// the evaluation limit ended it; set false when setup fails or the user cancels.
        /// </summary>
        internal bool ImportComplete = false;
        /// <summary>
        /// Receives one entry for each ImportLayer call that ends in the outer catch.
        /// </summary>
        internal List<string> ErrorMessages = null;

		private RelayCommand _closeCommand = null;
		private RelayCommand _stopCommand = null;
		
		/// <summary>
		/// Reset at the start of ImportLayer and set by StopCommand while DoEvents pumps messages
		/// during the insert loop; also set when the user cancels after a domain failure.
		/// </summary>
		private bool _stopped = false;
        /// <summary>
        /// Set when the record limit of the evaluation licence is reached; checked by the insert
        /// loop.
        /// </summary>
        private bool _evaluationLimitReached = false;

		private string _progressLabel = null;
		private string _progressText = null;
		private int _percentageComplete = 0;
		
		/// <summary>
		/// True from the start of ImportLayer until its finally block; drives CanClose and CanStop.
		/// </summary>
		private bool _importing = false;
		
		#region Events

		internal delegate void CloseImportWindowEventEventHandler();
		internal event CloseImportWindowEventEventHandler CloseImportWindowEvent;

		#endregion Events
		
		#region Public Methods

		/// <summary>
		/// Only ErrorMessages is created here; ImportLayer receives the import settings again as
		/// parameters.
		/// </summary>
		public ImportViewModel(IApplication application, DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap)
		{
			_app = application;
			_dbFeatureClass = dbFClass;
			_geoFeatureLayer = geoFeatureLayer;
			_addLayerToMap = addLayerToMap;
            ErrorMessages = new List<string>();
		}
		public override string WindowTitle {
			get {
				return "Import";
			}
		}

        /// <summary>
        /// Does nothing unless application, dbFClass and geoFeatureLayer are all non-null. Outside
        /// batch mode the evaluation dialog is shown, table and domain creation get the evaluation
        /// restriction, and table-creation errors are rethrown to the outer catch. Progress also
        /// always goes to the window properties there, because showProgress is forced off. In batch
        /// mode showProgress is used as given and table-creation errors are collected so the caller
        /// can go on with the next layer.
        /// </summary>
        internal void ImportLayer(IApplication application, DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importMethod, bool batchMode = false, bool showProgress = true) {
            if (application != null && dbFClass != null && geoFeatureLayer != null) {
                DbBaseClass db = null;
                try {
                    bool evalRestriction = !batchMode;

                    if (evalRestriction) {
                        Licence.Instance.DisplayEvaluationDialog();
                        showProgress = false;
                    }

                    // A list set by the caller is kept, so a batch collects the errors of every layer.
                    ErrorList = ErrorList ?? new List<string>();
                    _importing = true;
                    _stopped = false;

                    // ProgressText is a running log; later steps append to it rather than replace
                    // it.
                    ProgressText = string.Format("Importing {0}...", geoFeatureLayer.Name);

                    db = DbFactory.CreateDb(dbFClass.ConnectionFile);

                    // If the metadata check fails, no connection is opened and the method goes
                    // straight to finally.
                    if (GISquirrelUtilities.CheckMetadataTable(db, false)) {
                        db.OpenConnection();

                        if (dbFClass.CheckFeatureClass(true)) {
                            // Committed only at the end of the domain step; every exception before
                            // that calls RollbackTransaction.
                            db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                            try {
                                // create feature class schema
                                db.CreateNewSpatialTable(dbFClass, geoFeatureLayer, false, evalRestriction);

                                // write metadata table
                                dbFClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table;
                                // A metadata row that already exists for this feature class is
                                // updated, otherwise a new one is inserted.
                                if (db.CountFeatureClass(dbFClass) > 0) {
                                    db.UpdateFeatureClass(dbFClass, dbFClass.UnqualifiedName);
                                }
                                else {
                                    db.InsertFeatureClass(dbFClass);
                                }
                            }
                            catch (Exception ex) {
                                // Batch mode keeps the error in ErrorList and returns so the batch
                                // can continue; otherwise the exception goes on to the outer
                                // catch, which writes it to ErrorMessages and ProgressText.
                                ErrorList.Add(ex.Message);
                                ImportComplete = false;
                                db.RollbackTransaction();
                                db.CloseConnection();
                                if (!batchMode)
                                    throw;
                                else 
                                    return;
                            }

                            try {
                                // create attribute domains
                                if (!db.CreateDomains(dbFClass, geoFeatureLayer, evalRestriction)) {
                                    // cancelImport stays false in batch mode, so a batch goes on
                                    // without the failed domains.
                                    bool cancelImport = false;
                                    string message = "Failed to create attribute domains for layer " + geoFeatureLayer.Name + ".";
                                    ErrorList.Add(message);
                                    if (!batchMode) {
                                        // No is the default button, so confirming the dialog
                                        // without choosing cancels the import.
                                        cancelImport = System.Windows.MessageBox.Show(string.Format("{0}\n\nProceed with import anyway?", message), "Error Creating Attribute Domains", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.No;
                                    }
                                    if (cancelImport) {
                                        // drop table
                                        db.DeleteTable(dbFClass.DataSourceSchema, dbFClass.DataSource, true);

                                        // The cancelled import returns without committing, with
                                        // ImportComplete false.
                                        _stopped = true;
                                        ImportComplete = false;
                                        db.CloseConnection();
                                        return;
                                    }
                                }
                                // Commit happens only when the domains succeeded or the user chose
                                // to go on.
                                db.CommitTransaction();
                            }
                            catch (Exception) {
                                ImportComplete = false;
                                db.RollbackTransaction();
                                db.CloseConnection();
                                throw;
                            }

                            if (geoFeatureLayer.FeatureClass.HasOID) {
                                // Primary key auto-increment is switched with true before the
                                // inserts and with false after the loop, and InsertFeature is told
                                // whether the source has OIDs.
                                db.AutoIncrementPk(dbFClass, true);
                            }

                            IFeatureCursor pFeatCursor = null;
                            try {
                                pFeatCursor = GetImportLayerFeatureCursor(geoFeatureLayer, importMethod);
                                // The count comes from the same source as the cursor: the
                                // selection or the whole feature class.
                                long totalCount = GetImportLayerFeatureCount(geoFeatureLayer, importMethod);
                                IStepProgressor pStepProg = null;
                                if (application == null)
                                    showProgress = false;
                                else
                                    pStepProg = application.StatusBar.ProgressBar;

                                if (showProgress) {
                                    pStepProg.MinRange = 0;
                                    // MaxRange is an int, so larger counts are clamped;
                                    // 3,000,000,000 features give a range of 2,147,483,647.
                                    if (totalCount > int.MaxValue) {
                                        pStepProg.MaxRange = int.MaxValue;
                                    }
                                    else {
                                        pStepProg.MaxRange = System.Convert.ToInt32(totalCount);
                                    }
                                    pStepProg.StepValue = 1;
                                    pStepProg.Message = ProgressText;
                                    pStepProg.Show();
                                }

                                // insert all features
                                string shapeLengthField = Resources.ShapeLengthColumn;
                                string shapeAreaField = Resources.ShapeAreaColumn;

                                // shape length and shape area fields are optional for shapefiles and file/personal geodatabase polygon feature classes
                                if (!GISquirrelUtilities.IsGISquirrelLayer(geoFeatureLayer)) {
                                    // Errors reading the length or area field are swallowed and
                                    // the resource default name is kept.
                                    try {
                                        if (geoFeatureLayer.FeatureClass.LengthField != null) {
                                            shapeLengthField = geoFeatureLayer.FeatureClass.LengthField.Name;
                                        }
                                    }
                                    catch { }
                                    try {
                                        if (geoFeatureLayer.FeatureClass.AreaField != null) {
                                            shapeAreaField = geoFeatureLayer.FeatureClass.AreaField.Name;
                                        }
                                    }
                                    catch { }
                                }

                                // check if destination data has shape length and shape area fields
                                var cols = db.TableColumns(dbFClass).Table.AsEnumerable().ToArray();
                                // Each optional field is kept only if the destination table has a
                                // Double column named like the resource default, compared
                                // case-insensitively; otherwise it is set to null before being
                                // passed to InsertFeature. Two columns matching the name make
                                // SingleOrDefault throw, which ends the import in the outer catch.
                                if (!string.IsNullOrEmpty(shapeLengthField)) {
                                    var col = cols.SingleOrDefault(r => string.Equals(r.Field<string>("COLUMN_NAME"), Resources.ShapeLengthColumn, StringComparison.CurrentCultureIgnoreCase));
                                    if (col == null || db.GetField(col).Type != esriFieldType.esriFieldTypeDouble) {
                                        shapeLengthField = null;
                                    }
                                }
                                if (!string.IsNullOrEmpty(shapeAreaField)) {
                                    var col = cols.SingleOrDefault(r => string.Equals(r.Field<string>("COLUMN_NAME"), Resources.ShapeAreaColumn, StringComparison.CurrentCultureIgnoreCase));
                                    if (col == null || db.GetField(col).Type != esriFieldType.esriFieldTypeDouble) { 
                                        shapeAreaField = null;
                                    }
                                }

                                // read features from source layer feature class and write to gisquirrel database table
                                int count = 0;
                                IFeature feature = pFeatCursor.NextFeature();
                                // The loop ends at the end of the cursor, after a stop request or
                                // at the evaluation limit; a stop is only seen between features.
                                while (feature != null && !_stopped && !_evaluationLimitReached) {
                                    try {
                                        // count rises before the insert, so failed features count
                                        // toward progress and toward the evaluation limit.
                                        count++;
                                        db.InsertFeature(dbFClass, null, feature, geoFeatureLayer.FeatureClass.HasOID, null, shapeLengthField, shapeAreaField, false, false);
                                        if (!showProgress) {
                                            // Example: feature 50 of 200 gives 50 / 200 * 100 = 25
                                            // percent.
                                            PercentageComplete = System.Convert.ToInt32((System.Convert.ToSingle(count) / System.Convert.ToSingle(totalCount) * 100f));
                                            ProgressLabel = string.Format("Importing... {0} of {1}", count, totalCount);
                                            // DoEvents lets the window repaint and handle the Stop
                                            // button on this same thread.
                                            System.Windows.Forms.Application.DoEvents();
                                        }
                                        else {
                                            pStepProg.Step();
                                        }

                                        // With no seats the loop ends once count equals the
                                        // evaluation record limit, e.g. after the 100th attempted
                                        // feature when the limit is 100.
                                        if (Licence.Instance.Seats == 0 && count == Licence.Instance.EvaluationLimitRecords) {
                                            _evaluationLimitReached = true;
                                        }
                                    }
                                    catch (Exception ex) {
                                        // When MakeValidMessage leaves the text unchanged, it is
                                        // prefixed with "Error ".
                                        var message = ShapeConversions.MakeValidMessage(dbFClass.ConnectionFile.DatabaseType, ex.Message);
                                        if (message == ex.Message) {
                                            message = "Error " + ex.Message;
                                        }
                                        // The feature is named by its OID, or by its first field
                                        // value when it has none; in batch mode the whole log so
                                        // far is added to ErrorList.
                                        ProgressText = string.Format("{0}\nError importing feature {1}\n{2}\n", ProgressText, (feature.HasOID ? feature.OID : feature.get_Value(0)), message);
                                        if (batchMode)
                                            ErrorList.Add(ProgressText);
                                    }
                                    finally {
                                        // Advancing in finally keeps a failed feature from being
                                        // retried forever.
                                        feature = pFeatCursor.NextFeature();
                                    }
                                }

                                if (geoFeatureLayer.FeatureClass.HasOID) {
                                    db.AutoIncrementPk(dbFClass, false);
                                }

                                // calculate spatial index and update gisquirrel_feature_classes entry
                                if (!showProgress) {
                                    ProgressText = string.Format("{0}\n\nCreating spatial index...", ProgressText);
                                    System.Windows.Forms.Application.DoEvents();
                                }
                                else {
                                    pStepProg.Message = string.Format("Creating spatial index for {0}...", dbFClass.Name);
                                }

                                IEnvelope idxBounds = new EnvelopeClass();
                                // The spatial index is also built after a user stop or the
                                // evaluation limit, covering the rows already inserted.
                                db.CreateSpatialIndex(dbFClass, ref idxBounds, false);

                                // A user stop leaves ImportComplete unchanged; the evaluation stop
                                // counts as complete only in batch mode.
                                if (_stopped) {
                                    ProgressText = string.Format("{0}\n\nImport stopped.", ProgressText);
                                }
                                else if (_evaluationLimitReached) {
                                    ProgressText = string.Format("{0}\n\nImport stopped after {1} records.", ProgressText, Licence.Instance.EvaluationLimitRecords);
                                    if (batchMode)
                                    {
                                        ErrorList.Add(ProgressText);
                                        ImportComplete = true;
                                    }
                                }
                                else {
                                    ProgressText = string.Format("{0}\n\nImport completed.", ProgressText);
                                    ImportComplete = true;
                                }
                            }
                            finally {
                                if (pFeatCursor != null) {
                                    // Releases the COM cursor at once rather than waiting for
                                    // garbage collection.
                                    Marshal.FinalReleaseComObject(pFeatCursor);
                                    pFeatCursor = null;
                                }
                            }

                            // Checks _app, not the application parameter: ArcMap adds the layer
                            // when asked, and ArcCatalog refreshes the connection if the selected
                            // item lies under its file path, compared case-insensitively.
                            if (addLayerToMap && _app is IMxApplication) {
                                GISquirrelUtilities.AddPlugInLayerToMap(application, dbFClass, geoFeatureLayer, true);
                            }
                            else if (_app is IGxApplication) {
                                // refresh connection in catalog window
                                IGxApplication gx = _app as IGxApplication;
                                if (gx != null && gx.Catalog.SelectedObject.FullName.StartsWith(_dbFeatureClass.ConnectionFile.File, StringComparison.CurrentCultureIgnoreCase)) {
                                    gx.Refresh(_dbFeatureClass.ConnectionFile.File);
                                }
                            }

                            // Zero seats is treated as evaluation use, so the purchase note is
                            // appended to the log.
                            if (Licence.Instance.Seats == 0) {
                                ProgressText = string.Format("{0}\n\nEVALUATION ONLY. Purchase at {1}", ProgressText, Resources.ProductUrl);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // Exceptions are not rethrown from here; they are reported through
                    // ErrorMessages and ProgressText.
                    if (ErrorMessages != null) {
                        ErrorMessages.Add(string.Format("Import of layer {0} to feature class {1} completed with the following error:\n{2}", geoFeatureLayer.Name, dbFClass.Name, ex.Message));
                    }
                    ProgressText = string.Format("{0}\n\nImport completed with the following error:\n{1}", ProgressText, ex.Message);
                }
                finally {
                    // Closes the connection on every path and clears _importing so Close is
                    // enabled again. It also hides the status bar progress, even when the window
                    // showed the progress.
                    if (db != null) db.CloseConnection();
                    _importing = false;
                    if (application != null)
                        application.StatusBar.ProgressBar.Hide();
                }
            }
        }

        /// <summary>
        /// Uses non-recycling cursors, so each NextFeature returns a separate feature object;
        /// SelectedFeatures searches the layer's selection set, any other method the whole feature
        /// class.
        /// </summary>
        private IFeatureCursor GetImportLayerFeatureCursor(IGeoFeatureLayer pGeoFeatLayer, ImportMethodEnum importMethod) {
            if (importMethod == ImportMethodEnum.SelectedFeatures) {
                ICursor pCursor = null;
                ((IFeatureSelection)pGeoFeatLayer).SelectionSet.Search(null, false, out pCursor);
                return pCursor as IFeatureCursor;
            }
            else {
                return pGeoFeatLayer.FeatureClass.Search(null, false);
            }
        }
        private long GetImportLayerFeatureCount(IGeoFeatureLayer pGeoFeatLayer, ImportMethodEnum importMethod) {
            long totalCount = 0;
            if (importMethod == ImportMethodEnum.SelectedFeatures) {
                return ((IFeatureSelection)pGeoFeatLayer).SelectionSet.Count;
            }
            else {
                totalCount = pGeoFeatLayer.FeatureClass.FeatureCount(null);
            }
            return totalCount;
        }

		#endregion Public Methods

		#region Properties

		public ICommand CloseCommand {
			get {
				if (_closeCommand == null) {
					// CanExecute is read from CanClose, so Close is disabled while an import runs.
					_closeCommand = new RelayCommand(CloseCommandClick,
						param => CanClose);
				}
				return _closeCommand;
			}
		}
		private void CloseCommandClick(object param) {
            if (CloseImportWindowEvent != null)
                CloseImportWindowEvent();
		}
		private bool CanClose {
			get {
				return !_importing;
			}
		}

		public ICommand StopCommand {
			get {
				if (_stopCommand == null) {
					// Enabled only while _importing is true.
					_stopCommand = new RelayCommand(StopCommandClick,
						param => CanStop);
				}
				return _stopCommand;
			}
		}
		private void StopCommandClick(object param) {
			_stopped = true;
		}
		private bool CanStop {
			get {
				return _importing;
			}
		}

        /// <summary>
        /// Each progress setter raises PropertyChanged so the window's bindings update; during the
        /// loop DoEvents lets the new values render.
        /// </summary>
        public string ProgressLabel {
			get {
				return _progressLabel;
			}
			set {
				_progressLabel = value;
				this.OnPropertyChanged("ProgressLabel");
			}
		}

		public string ProgressText {
			get {
				return _progressText;
			}
			set {
				_progressText = value;
				this.OnPropertyChanged("ProgressText");
			}
		}

		public int PercentageComplete {
			get {
				return _percentageComplete;
			}
			set {
				_percentageComplete = value;
				this.OnPropertyChanged("PercentageComplete");
			}
		}

		#endregion Properties

	}
}
