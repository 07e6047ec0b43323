/*
 * Backs a WPF dialog that edits one PostgreSQL connection description, held in a single
 * ConnectionFile object that every bound property reads and writes. The constructor uses a passed
 * file, or else the last used file from the settings if its type is PostGis, or else a default for
 * localhost:5432. LoadDatabases connects without a database name to fill the database list.
 * OkCommand tests a connection, opens the database through DbFactory and checks the metadata
 * table; only then does it write the file, store it in the settings and raise
 * CloseConnectPgsqlWindowEvent with it. Cancel, a failed metadata check and a server error raise
 * that event with null instead, and Error and the indexer implement IDataErrorInfo and gate the
 * commands' CanExecute.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class ConnectPgsqlViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The handler gets the saved connection, or null when the dialog ends without one.
        /// </summary>
        internal delegate void CloseConnectPgsqlWindowEventHandler(ConnectionFile connectionFile);
        internal event CloseConnectPgsqlWindowEventHandler CloseConnectPgsqlWindowEvent;

        string _displayName = "PostgreSQL connection";
        string[] _hosts = new string[0];
        string[] _databases = new string[0];
        /// <summary>
        /// Stays null until the SslModes getter first fills it.
        /// </summary>
        string[] _sslModes = null;
        /// <summary>
        /// This is the state shared by all properties, commands and validation. It is not null
        /// after the constructor, and Error and the indexer call InitializeConnectionFile again
        /// before they use it.
        /// </summary>
        ConnectionFile _connection;
        /// <summary>
        /// Used twice: it moves a passed file into this directory, and it is the save dialog's
        /// start folder while no file is set.
        /// </summary>
        string _parentDirectory;

        public ConnectPgsqlViewModel(ConnectionFile connFile = null, string parentDirectory = null)
        {
            _parentDirectory = parentDirectory;
            if (connFile != null)
            {
                _connection = connFile;
                // The file name is kept but the folder is replaced. For example, parent "C:\conns"
                // and file "D:\old\pg1" give "C:\conns\pg1".
                if (!string.IsNullOrEmpty(_parentDirectory) && _connection != null)
                    _connection.File = Path.Combine(_parentDirectory, Path.GetFileName(_connection.File));
            }
            else if(File.Exists(Properties.Settings.Default.LastUsedConnectionFile))
            {
                connFile = new ConnectionFile(Properties.Settings.Default.LastUsedConnectionFile, allowEmpty:false);
                // A last used file of another database type is dropped, so the defaults below are
                // used instead.
                if (connFile.DatabaseType != DatabaseType.PostGis)
                    connFile = null;
                else
                    _connection = connFile;
            }
            // Reached when no file was passed and no suitable last used file exists.
            if (_connection == null)
                InitializeConnectionFile();
        }

        /// <summary>
        /// Acts only when _connection is null, so repeated calls from the validation getters leave
        /// entered values untouched.
        /// </summary>
        void InitializeConnectionFile()
        {
            if(_connection == null)
            {
                _connection = new ConnectionFile();
                _connection.Server = "localhost";
                _connection.Port = 5432;
                _connection.SslMode = Npgsql.SslMode.Prefer;
                _connection.DatabaseType = DatabaseType.PostGis;
                _connection.AuthenticationType = AuthenticationType.DatabaseAuthentication;
            }
        }

        #region properties
        public override string WindowTitle
        {
            get
            {
                return DisplayName;
            }
        }

        public override string DisplayName
        {
            get
            {
                return _displayName;
            }
            protected set
            {
                _displayName = value;
            }
        }

        public string Host
        {
            get
            {
                return _connection.Server;
            }
            set
            {
                // Null or empty input is ignored, so the previous server stays and the field
                // cannot be cleared this way.
                if (!string.IsNullOrEmpty(value) && value != _connection.Server)
                    _connection.Server = value;
            }
        }

        public int Port
        {
            get
            {
                return _connection.Port;
            }
            set
            {
                // Values outside 1 to 65535 are dropped. For example, 70000 leaves the port at its
                // previous value.
                if (value != _connection.Port && value > 0 && value < 65536)
                    _connection.Port = value;
            }
        }

        public string[] SslModes
        {
            get
            {
                if(_sslModes == null)
                    _sslModes = Enum.GetNames(typeof(Npgsql.SslMode));
                return _sslModes;
            }
        }

        /// <summary>
        /// Exposes the enum as its name so it can bind to the SslModes list. The setter ignores
        /// names that are not defined members.
        /// </summary>
        public string SslMode
        {
            get
            {
                return Enum.GetName(typeof(Npgsql.SslMode), _connection.SslMode);
            }
            set
            {
                if (Enum.IsDefined(typeof(Npgsql.SslMode), value))
                    _connection.SslMode = (Npgsql.SslMode)Enum.Parse(typeof(Npgsql.SslMode), value);
            }
        }

        public bool TrustServerCertificate
        {
            get
            {
                return _connection.TrustServerCertificate;
            }
            set
            {
                _connection.TrustServerCertificate = value;
            }
        }

        public string[] Databases
        {
            get
            {
                return _databases;
            }
            set
            {
                // Change notification fires only when a different array instance is assigned.
                if (value != _databases)
                {
                    _databases = value;
                    OnPropertyChanged(nameof(Databases));
                }
            }
        }

        public string Database
        {
            get
            {
                return _connection.Database;
            }
            set
            {
                // Like Host and UserName, empty input is ignored and keeps the previous value.
                if (!string.IsNullOrEmpty(value) && value != _connection.Database)
                    _connection.Database = value;
            }
        }

        public string UserName
        {
            get
            {
                return _connection.Username;
            }
            set
            {
                if (!string.IsNullOrEmpty(value) && value != _connection.Username)
                    _connection.Username = value;
            }
        }

        public string Password
        {
            get
            {
                return _connection.Password;
            }
            set
            {
                // Unlike the other text fields, an empty value is accepted, so the password can be
                // cleared.
                if (value != _connection.Password)
                    _connection.Password = value;
            }
        }

        public string ConnectionFile
        {
            get
            {
                return _connection.File;
            }
            set
            {
                try
                {
                    // Stores an absolute path, while null or empty is stored as given. A path that
                    // GetFullPath rejects is swallowed below, and the previous file stays.
                    _connection.File = string.IsNullOrEmpty(value) ? value : Path.GetFullPath(value);
                    OnPropertyChanged(nameof(ConnectionFile));
                }
                catch
                {
                    // ignore
                }
            }
        }
        #endregion

        #region commands
        public ICommand LoadDatabasesCommand
        {
            get
            {
                // Each read of a command property builds a new RelayCommand.
                return new RelayCommand(param => LoadDatabases());
            }
        }
        public ICommand FileCommand
        {
            get
            {
                return new RelayCommand(
                    param =>
                    {
                        var dlg = new Microsoft.Win32.SaveFileDialog();
                        dlg.DefaultExt = Properties.Resources.FileExtension;
                        dlg.Filter = "Connection files (*." + dlg.DefaultExt + ")|*." + dlg.DefaultExt;
                        // The start folder is the current file's folder, or else _parentDirectory,
                        // or else empty.
                        if (string.IsNullOrEmpty(_connection.File))
                            if (string.IsNullOrEmpty(_parentDirectory))
                                dlg.InitialDirectory = string.Empty;
                            else
                                dlg.InitialDirectory = _parentDirectory;
                        else
                        {
                            dlg.InitialDirectory = Path.GetDirectoryName(_connection.File);
                            dlg.FileName = Path.GetFileName(_connection.File);
                        }
                        // A null or false result means the dialog was cancelled. Assigning through
                        // the property makes the path absolute and raises the change.
                        if(dlg.ShowDialog().GetValueOrDefault())
                            ConnectionFile = dlg.FileName;
                    },
                    param =>
                    {
                        return string.IsNullOrEmpty(Error);
                    }
                );
            }
        }
        public ICommand OkCommand
        {
            get
            {
                return new RelayCommand(
                    param =>
                    {
                        try
                        {
                            // The database name is kept here. A wrong host, login or database
                            // therefore surfaces as an NpgsqlException before DbFactory is
                            // reached.
                            using (var connection = GetNpgsqlConnection(_connection, false))
                            {
                                try
                                {
                                    connection.Open();
                                    connection.Close();
                                    var db = DbFactory.CreateDb(_connection);
                                    try
                                    {
                                        db.OpenConnection();
                                        // The type read from the opened database replaces the
                                        // PostGis value that was set earlier.
                                        _connection.DatabaseType = db.DatabaseType();
                                        // The file is written and the settings saved only when the
                                        // metadata check passes. Otherwise the event gets null and
                                        // nothing is stored.
                                        if (GISquirrelUtilities.CheckMetadataTable(db))
                                        {
                                            _connection.WriteConnectionFile();
                                            Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), DatabaseType.PostGis);
                                            Properties.Settings.Default.LastUsedConnectionFile = _connection.File;
                                            Properties.Settings.Default.Save();
                                            CloseConnectPgsqlWindowEvent?.Invoke(_connection);
                                        }
                                        else
                                            CloseConnectPgsqlWindowEvent?.Invoke(null);
                                    }
                                    finally { db?.CloseConnection(); }

                                }
                                catch { throw; }
                            }
                        }
                        catch (NpgsqlException e)
                        {
                            // Only NpgsqlException is caught here. Other exceptions leave the
                            // command without raising the event.
                            System.Windows.MessageBox.Show("PostgreSQL Server responded with an error:\n" + e.Message,
                                Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            CloseConnectPgsqlWindowEvent?.Invoke(null);
                            return;
                        }
                    },
                    param =>
                    {
                        // OK needs both valid fields and a chosen file name.
                        return string.IsNullOrEmpty(Error) && !string.IsNullOrEmpty(_connection.File);
                    }
                );
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(param => CloseConnectPgsqlWindowEvent?.Invoke(null));
            }
        }
        #endregion

        /// <summary>
        /// Lists the server's databases into Databases, with the wait cursor shown meanwhile. On
        /// any error a message is shown and the list is emptied.
        /// </summary>
        void LoadDatabases()
        {
            ArcObjectsUtilitiesClass.ShowWaitCursor();
            string[] dbs = new string[0];
            NpgsqlConnection connection = null;
            try
            {
                if (_connection != null && !string.IsNullOrEmpty(_connection.Server))
                {
                    // Passing true builds the connection string without the typed database name,
                    // so that name plays no part in the listing.
                    connection = GetNpgsqlConnection(_connection, true);
                    if (connection != null)
                    {
                        connection.Open();
                        // Reads database_name from the schema, drops names starting with
                        // "template" in any case, and sorts the rest. For example, postgres,
                        // template0, template1 and gis give gis, postgres.
                        dbs = connection.GetSchema("Databases").AsEnumerable().Select(r => new { r, dbName = r.Field<string>("database_name") }).Where(a=>!a.dbName.ToLower().StartsWith("template")).Select(a => a.dbName).OrderBy(t => t).ToArray();
                    }
                }
            }
            catch (NpgsqlException e)
            {
                System.Windows.MessageBox.Show(e.Message,
                    Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message,
                    Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ArcObjectsUtilitiesClass.ShowDefaultCursor();
                if(connection != null && connection.State != ConnectionState.Closed)
                    connection.Close();
                // This runs in finally, so the list is replaced even after an error, and then with
                // an empty array.
                Databases = dbs;
                OnPropertyChanged(nameof(Databases));
                // When the server has exactly one database, it is selected automatically.
                if (Databases.Length == 1)
                    _connection.Database = Databases[0];
                OnPropertyChanged(nameof(Database));
            }
        }

        /// <summary>
        /// Builds the connection but does not open it, and returns null for a null connFile.
        /// TrustServerCertificate is read from this view model, which matches connFile because
        /// every caller passes _connection.
        /// </summary>
        NpgsqlConnection GetNpgsqlConnection(ConnectionFile connFile, bool resetDatabase)
        {
            if (connFile != null)
            {
                // resetDatabase clears the database name, so the connection string has no
                // database. It is restored in finally, so after the call connFile.Database is as
                // before.
                var database = connFile.Database;
                if (resetDatabase)
                    connFile.Database = null;
                try
                {
                    return new NpgsqlConnection(new NpgsqlConnectionStringBuilder()
                    {
                        Host = connFile.Server,
                        Port = connFile.Port,
                        SslMode = connFile.SslMode,
                        Database = connFile.Database,
                        Username = connFile.Username,
                        Password = connFile.Password,
                        TrustServerCertificate = TrustServerCertificate
                    }.ConnectionString);
                }
                finally
                {
                    if (resetDatabase)
                        connFile.Database = database;
                }
            }
            return null;
        }

        #region validation
        /// <summary>
        /// Joins every missing field into one message, or returns null when none is missing. For
        /// example, a missing host and user give ", host name, user name"; the leading comma is
        /// removed and "Please provide" inserted, giving "Please provide host name, user name".
        /// </summary>
        public string Error
        {
            get
            {
                try
                {
                    InitializeConnectionFile();
                    var sb = new StringBuilder();
                    if (string.IsNullOrEmpty(_connection.Server))
                        sb.Append(", host name");
                    if (_connection.Port < 1 || _connection.Port > 65535)
                        sb.Append(", port");
                    if (string.IsNullOrEmpty(_connection.Database))
                        sb.Append(", database name");
                    if (string.IsNullOrEmpty(_connection.Username))
                        sb.Append(", user name");
                    return sb.Length == 0 ? null : sb.Remove(0, 1).Insert(0, "Please provide").ToString();
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
        }

        /// <summary>
        /// Returns the message for one bound property, and null for names not listed.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                try
                {
                    string result = null;
                    InitializeConnectionFile();
                    switch (columnName)
                    {
                        case nameof(Host):
                            if (string.IsNullOrEmpty(_connection.Server))
                                result = "Please provide a host name";
                            break;
                        case nameof(Port):
                            if (_connection.Port < 1 || _connection.Port > 65535)
                                result = "Please provide a valid port";
                            break;
                        case nameof(Database):
                            if (string.IsNullOrEmpty(_connection.Database))
                                result = "Please provide a database name";
                            break;
                        case nameof(UserName):
                            if (string.IsNullOrEmpty(_connection.Username))
                                result = "Please provide a user name";
                            break;
                    }
                    // Makes WPF query CanExecute again, so OK and File follow each validation
                    // result.
                    CommandManager.InvalidateRequerySuggested();
                    return result;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
        }
        #endregion
    }
}
