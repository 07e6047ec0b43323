/*
 * View model for a dialog in which the user picks a database type. The constructor builds the
 * offered list by reflection and preselects the type stored in user settings. Bindings set DbType;
 * while it is Unknown, IDataErrorInfo reports an error and CanOk keeps OK disabled. OK saves a
 * changed choice to settings and raises CloseWindow with it, while Cancel raises CloseWindow with
 * Unknown, so the owning view must subscribe to CloseWindow before either command runs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    internal class SelectDatabaseTypeViewModel : ViewModelBase, IDataErrorInfo
    {
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private DatabaseType[] _dbTypes;
        private DatabaseType _dbType;
        private string _displayName = "Select database type";

        public SelectDatabaseTypeViewModel()
        {
            // Only types whose direct base is GISquirrelWorkspaceFactory count, and their
            // DatabaseTypeAttribute values are joined against the enum without Unknown and Sdm.
            // The join keeps attribute order, and a type declared by two factories appears twice.
            _dbTypes = Assembly.GetExecutingAssembly()
                            .GetTypes()
                            .Where(t => t.BaseType == typeof(GISquirrelWorkspaceFactory))
                            .SelectMany(wsft => (from a in wsft.GetCustomAttributes(typeof(DatabaseTypeAttribute), true).Cast<DatabaseTypeAttribute>()
                                                 select a.DbType
                            )).Join(Enum.GetValues(typeof(DatabaseType)).Cast<DatabaseType>().Where(dbt => dbt != DatabaseType.Unknown && dbt != DatabaseType.Sdm), d => d, e => e, (d, e) => e).ToArray();

            if (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedDatabaseType))
            {
                // Enum.Parse throws on a stored name that matches no member, case ignored. The
                // empty catch then leaves _dbType at its default value.
                try
                {
                    object dbType = Enum.Parse(typeof(DatabaseType), Properties.Settings.Default.LastUsedDatabaseType, true);
                    if (dbType != null)
                    {
                        DatabaseType dbTypeValue = (DatabaseType)dbType;
                        // A stored Sdm maps to MssqlNonSpatial, because Sdm is never offered in
                        // DbTypes.
                        if (dbTypeValue == DatabaseType.Sdm)
                        {
                            _dbType = DatabaseType.MssqlNonSpatial;
                        }
                        else if (dbTypeValue != DatabaseType.Unknown)
                        {
                            _dbType = dbTypeValue;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public override string DisplayName
        {
            get { return _displayName; }
            protected set { _displayName = value; }
        }

        public override string WindowTitle
        {
            get { return DisplayName; }
        }

        internal delegate void CloseWindowEventHandler(DatabaseType connType);

        internal event CloseWindowEventHandler CloseWindow;

        #region OkCommand

        public ICommand OkCommand
        {
            get
            {
                if (this._okCommand == null)
                {
                    // CanOk is re-evaluated whenever WPF requeries commands, which the validation
                    // indexer forces.
                    this._okCommand = new RelayCommand(OkCommandClick, param => CanOk);
                }
                return this._okCommand;
            }
        }

        private void OkCommandClick(object param)
        {
            var dbTypeName = Enum.GetName(typeof(DatabaseType), _dbType);
            // Settings are written and saved only when the chosen name differs from the stored
            // one.
            if (!dbTypeName.Equals(Properties.Settings.Default.LastUsedDatabaseType))
            {
                Properties.Settings.Default.LastUsedDatabaseType = dbTypeName;
                Properties.Settings.Default.Save();
            }
            this.CloseWindow(_dbType);
        }

        private bool CanOk
        {
            get { return _dbType != DatabaseType.Unknown; }
        }

        #endregion // OkCommand

        #region CancelCommand

        public ICommand CancelCommand
        {
            get
            {
                if (this._cancelCommand == null)
                {
                    this._cancelCommand = new RelayCommand(CancelCommandClick);
                }
                return this._cancelCommand;
            }
        }

        private void CancelCommandClick(object param)
        {
            this.CloseWindow(DatabaseType.Unknown);
        }

        #endregion // CancelCommand

        #region Properties

        public DatabaseType[] DbTypes
        {
            get { return _dbTypes; }
            // The setter discards assignments, so a two-way binding cannot replace the list built
            // in the constructor.
            set { }
        }

        public DatabaseType DbType
        {
            get { return _dbType; }
            set
            {
                // No change notification is raised here. OK's enabled state refreshes through the
                // requery in the validation indexer.
                if (value != _dbType)
                {
                    _dbType = value;
                }
            }
        }

        #endregion // Properties

        public override void ViewEvents(System.Windows.Window window, IntPtr windowHandle, string propertyName, object propertyValue)
        {
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);

            // The "DbType" case does nothing extra beyond the base handling.
            switch (propertyName)
            {
                case "DbType":
                    break;
            }
        }

        #region IDataErrorInfo Members

        string IDataErrorInfo.Error
        {
            get
            {
                // A non-null result marks the whole object invalid until a type other than Unknown
                // is chosen.
                if (_dbType == DatabaseType.Unknown)
                {
                    return "Please choose a database type";
                }
                return null;
            }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string error = null;

                // Only the "DbType" property is validated. Any other name yields null.
                if (columnName == "DbType" && _dbType == DatabaseType.Unknown)
                {
                    error = "Please choose a database type";
                }

                // This runs on every validation query, so OK's CanExecute follows the current
                // selection without explicit notification.
                CommandManager.InvalidateRequerySuggested();
                return error;
            }
        }

        #endregion
    }
}
