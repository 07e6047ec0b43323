/*
 * Builds a plain-text report on one DbFeatureClass for a report window. It first lists the
 * definition values held by the object, then figures queried from its database: total feature
 * count, counts per geometry type and per SRID, and the extent. The report is built the first time
 * ReportText is read and cached after that. Any exception while building it is appended to the
 * text gathered so far instead of being thrown. OkCommand only raises the close event that the
 * window listens to.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel {
	[ComVisible(false)]
	public class FeatureClassReportViewModel : ViewModelBase {

		private readonly IApplication _app = null;
		/// <summary>
		/// Source of every value in the report; also supplies the connection file used to open the
		/// database.
		/// </summary>
		private DbFeatureClass _dbFeatureClass = null;
        /// <summary>
        /// Cache for ReportText; once set it is not rebuilt, even when the stored text ends in an
        /// error message.
        /// </summary>
        private string _reportText = null;

		#region Events

		internal delegate void CloseFeatureClassReportWindowEventEventHandler();
		/// <summary>
		/// Raised by OkCommand; if no handler is attached the command does nothing.
		/// </summary>
		internal event CloseFeatureClassReportWindowEventEventHandler CloseFeatureClassReportWindowEvent;

		#endregion Events

        #region Public Methods

        public FeatureClassReportViewModel(IApplication application, DbFeatureClass dbFClass)
		{
			_app = application;
            _dbFeatureClass = dbFClass;
		}
		public override string WindowTitle {
			get {
				return "Feature Class Report";
			}
		}

		#endregion Public Methods

		#region Properties

        /// <summary>
        /// A new RelayCommand is built on every read, unlike the cached commands in HelpViewModel
        /// and ImportViewModel.
        /// </summary>
        public ICommand OkCommand {
			get {
                return new RelayCommand(param => {
					if (CloseFeatureClassReportWindowEvent != null)
						CloseFeatureClassReportWindowEvent();
				});
			}
		}

        /// <summary>
        /// GetReportText always returns text holding at least the heading line, so the emptiness
        /// check lets only the first read build the report; later reads return the same string.
        /// </summary>
        public string ReportText {
            get {
                if (string.IsNullOrEmpty(_reportText)) {
                    _reportText = GetReportText();
                }
                return _reportText;
            }
        }

		/// <summary>
		/// Definition lines are appended before the connection is opened, so they still appear when
		/// the database can't be reached.
		/// </summary>
		private string GetReportText() {
			var message = new StringBuilder();
            IDataReader dr = null;
            DbBaseClass db = null;

            try {
                message.AppendLine("Feature Class definition");
                message.AppendLine("\tName: " + _dbFeatureClass.UnqualifiedName);
                message.AppendLine("\tDatabase: " + _dbFeatureClass.ConnectionFile.Database);
                message.AppendLine("\tDataSourceSchema: " + _dbFeatureClass.DataSourceSchema);
                message.AppendLine("\tDataSource: " + _dbFeatureClass.DataSource);
                message.AppendLine(string.Format("\tDataSourceType: {0}", _dbFeatureClass.DataSourceType));
                message.AppendLine("\tEditingGroup: " + _dbFeatureClass.EditingGroup);
                message.AppendLine("\tGeometryColumn: " + _dbFeatureClass.GeometryColumn);
                message.AppendLine("\tIdColumn: " + _dbFeatureClass.IdColumn);
                message.AppendLine("\tGeometryType: " + _dbFeatureClass.GeometryTypeString);
                // A null spatial reference throws here; the catch below then ends the report after
                // the GeometryType line with the exception message.
                message.AppendLine("\tSpatialReference: " + _dbFeatureClass.SpatialReference.Name);
                message.AppendLine();
                message.AppendLine("Features stored in feature class");

                db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                // The reader and the connection are closed in finally, also after an error.
                db.OpenConnection();

                // -1 is treated as a failed count and reported as text instead of a number.
                var fCount = db.FeatureCount(_dbFeatureClass);
                message.AppendLine("\tTotal number of features: " + (fCount != -1 ? fCount.ToString() : "(Error counting features.)"));
                
                dr = db.FeatureCountByGeometryType(_dbFeatureClass);
                // A null reader skips the section together with its heading.
                if (dr != null) {
                    message.AppendLine("\tBy geometry type...");
                    while (dr.Read()) {
                        message.AppendLine(string.Format("\t\t{0}: {1}", dr["STGeometryType"], dr["count"]));
                    }
                    // Closing here is needed because dr is reassigned below and finally only
                    // closes the last reader it holds.
                    dr.Close();
                }

                dr = db.FeatureCountBySrid(_dbFeatureClass);
                if (dr != null) {
                    message.AppendLine("\tBy spatial reference...");
                    while (dr.Read()) {
                        message.AppendLine(string.Format("\t\t{0}: {1}", dr["STSrid"], dr["count"]));
                    }
                    dr.Close();
                }

                // An empty envelope is reported as a failed extent calculation.
                var env = db.Envelope(_dbFeatureClass);
                if (env.IsEmpty) {
                    message.AppendLine("\t(Error calculating extent.)");
                }
                else {
                    message.AppendLine(string.Format("\tXMin: {0}", env.XMin));
                    message.AppendLine(string.Format("\tYMin: {0}", env.YMin));
                    message.AppendLine(string.Format("\tXMax: {0}", env.XMax));
                    message.AppendLine(string.Format("\tYMax: {0}", env.YMax));
                }
                return message.ToString();
            }
            catch (Exception ex) {
                // On failure the partial report plus the exception message becomes the cached
                // result.
                message.Append(Environment.NewLine);
                message.Append(ex.Message);
                return message.ToString();
            }
            finally {
                // Closes whatever reader an exception left open, and closes the connection
                // whenever one was created.
                dr?.Close();
                db?.CloseConnection();
            }
		}

		#endregion Properties

	}
}
