using System;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using ESRI.ArcGIS.DataSourcesGDB;
using System.Xml.Linq;
using System.Data;
using System.Windows;
using Npgsql;
using System.ComponentModel;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ConnectionFile : IDataErrorInfo
    {
        private string _server;
        private int _port;
        private SslMode _sslMode;
        private bool _trustServerCertificate;
        private string _database;
        private AuthenticationType _authentication;
        private string _username;            // only valid when authentication == DatabaseAuthentication
        private string _password;            // only valid when authentication == DatabaseAuthentication
        private DatabaseType _databaseType;
        private string _file;
        private bool _upgradeConnectionFile;
        internal static Dictionary<DatabaseType, string> DatabaseTypeAbbreviations = new Dictionary<DatabaseType, string>() {
            { DatabaseType.Unknown, null },
            { DatabaseType.MssqlSpatial, "Mssql" },
            { DatabaseType.MssqlNonSpatial, "Mssql" },
            { DatabaseType.PostGis, "Pgsql" },
            { DatabaseType.Oracle, "Oracle" },
            { DatabaseType.DB2, "DB2" },
            { DatabaseType.Informix, "Ifx" },
        };
        internal static Dictionary<DatabaseType, string> DatabaseTypeFullnames = new Dictionary<DatabaseType, string>() {
            { DatabaseType.Unknown, null },
            { DatabaseType.MssqlSpatial, "Microsoft SQL Server Spatial" },
            { DatabaseType.MssqlNonSpatial, "Microsoft SQL Server" },
            { DatabaseType.PostGis, "PostGIS" },
            { DatabaseType.Oracle, "Oracle" },
            { DatabaseType.DB2, "DB2" },
            { DatabaseType.Informix, "Informix" },
        };
        internal static Dictionary<string, DatabaseType> DatabaseTypeFullnamesReverseLookup = 
            DatabaseTypeFullnames.Select(kv => new KeyValuePair<string, DatabaseType>((kv.Value != null ? kv.Value : string.Empty), kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

        /// <summary>
        /// Creates an empty connection file object
        /// </summary>
        public ConnectionFile()
        {
        }

        /// <summary>
        /// Creates a new ConnectionFile object. 
        /// </summary>
        /// <param name="server">The instance name of SQL Server</param>
        /// <param name="database">The name of the database</param>
        /// <param name="authentication">The type of authentication to use when connecting</param>
        /// <param name="username">The user name to use. Not relevant if authentication == WindowsAuthentication</param>
        /// <param name="password">The password to use. Not relevant if authentication == WindowsAuthentication</param>
        /// <param name="databaseType">The type of database for the connection</param>
        public ConnectionFile(string server, string database, AuthenticationType authentication, string username, string password, DatabaseType databaseType)
        {
            _server = server;
            _database = database;
            _authentication = authentication;
            _username = username;
            _password = password;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Creates a new ConnectionFile object for PostGIS/PostgreSQL databases.
        /// </summary>
        /// <param name="server">The server hosting the database</param>
        /// <param name="port">The port number (default PostGIS port number is 5432 or 5433 if PostgreSQL is also installed)</param>
        /// <param name="sslMode">SSL connection mode</param>
        /// <param name="trustServerCertificate">True if we don't verify the server's certificate for our connections, false to verify.</param>
        /// <param name="database">The name of the database</param>
        /// <param name="username">The user name to use</param>
        /// <param name="password">The password to use</param>
        /// <param name="databaseType">The type of database for the connection (PostGIS by default)</param>
        public ConnectionFile(string server, int port, SslMode sslMode, bool trustServerCertificate,
                string database, string username, string password, DatabaseType databaseType = DatabaseType.PostGis)
        {
            _server = server;
            _port = port;
            _sslMode = sslMode;
            _trustServerCertificate = trustServerCertificate;
            _database = database;
            _authentication = AuthenticationType.DatabaseAuthentication;
            _username = username;
            _password = password;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Creates a new ConnectionFile object from a .sdeconnect file
        /// </summary>
        /// <param name="file">The full path to the .sdeconnect file</param>
        /// <param name="allowEmpty">If true, file need not exist</param>
        public ConnectionFile(string file, bool allowEmpty = false)
        {
            try
            {
                if (System.IO.File.Exists(file))
                {
                    _file = file;
                    ReadConnectionFile();
                }
                else if (!allowEmpty)
                {
                    if (string.IsNullOrEmpty(file))
                        throw new Exception("No connection file");
                    throw new Exception(string.Format("Connection file '{0}' does not exist", file));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading conection file\n" + ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Writes the connection object to the connection file
        /// </summary>
        internal void WriteConnectionFile(Stream s = null)
        {
            string domain = null;

            if (System.IO.File.Exists(File))
            {
                // read domain entry from original file
                var sdeDocin = new XmlDocument();    
                sdeDocin.Load(_file);
                var nodes = sdeDocin.GetElementsByTagName(Properties.Settings.Default.WorkspaceMetadataNodeName);
                if (nodes.Count > 0)
                {
                    domain = nodes.Item(0).InnerText;
                }
            }

            // Write data to connection file
            var table = new ConnectionFileDataSet.ConnectionFileDataTable();  // naming convention ConnectionFile meant we can't write xml from the ConnectionFile datasource

            var row = (ConnectionFileDataSet.ConnectionFileRow)table.Rows.Add();
            row.Server = _server;
            row.Port = _port.ToString();
            row.SSLMode = _sslMode.ToString();
            row.TrustServerCertificate = TrustServerCertificate;
            row.Database = _database;
            row.Authentication = _authentication.ToString();
            if (_authentication == AuthenticationType.WindowsAuthentication)
            {
                _username = string.Empty;
                _password = string.Empty;
            }
            else
            {
                // should never be the case, but just to be sure
                if (_username == null)
                    _username = string.Empty;
                if (_password == null)
                    _password = string.Empty;
            }
            row.Username = _username;
            row.Password = _password;
            row.DatabaseType = _databaseType.ToString();

            // write file
            var xmlDoc = new XmlDocument();
            using (var stream = new MemoryStream())
            {
                table.WriteXml(stream);
                stream.Position = 0;
                xmlDoc.Load(stream);
            }

            // add domain to xml
            if (!string.IsNullOrEmpty(domain))
            {
                var nodeGISquirrel = xmlDoc.CreateElement(Properties.Settings.Default.WorkspaceMetadataNodeName);
                nodeGISquirrel.InnerText = domain;
                xmlDoc.DocumentElement.AppendChild(nodeGISquirrel);
            }

            if (s == null)
                xmlDoc.Save(_file);
            else
                xmlDoc.Save(s);
        }

        /// <summary>
        /// Gets the connection file for this object
        /// </summary>
        /// <returns>The .sdeconnect file for this object</returns>
        public override string ToString()
        {
            using (var stream = new MemoryStream())
            {
                WriteConnectionFile(stream);
                stream.Position = 0;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Converts the string representations of the authentication type to its AuthenticationType enum equivalent.
        /// </summary>
        /// <param name="authenticationType">The authentication type string. Can be "WindowsAuthentication" or "DatabaseAuthentication"</param>
        /// <returns>The AuthenticationType enum equivalent of the string representation of the authentication.</returns>
        internal static AuthenticationType ConvertStringToAuthenticationType(string authenticationType)
        {
            switch (authenticationType)
            {
                case "WindowsAuthentication":
                    return AuthenticationType.WindowsAuthentication;
                case "DatabaseAuthentication":
                case "SQLServerAuthentication":
                    return AuthenticationType.DatabaseAuthentication;
            }
            return AuthenticationType.Other;
        }

        /// <summary>
        /// Converts the string representation of the database type to its DatabaseType equivalent
        /// </summary>
        /// <param name="dbType">The database type string.</param>
        /// <param name="upgrade">Output, true if the string was a deprecated value that has been upgraded.</param>
        /// <returns>The DatabaseType enum equivalent of the database type string, or DatabaseType.Unknown if string not recognised</returns>
        internal static DatabaseType ConvertStringToDatabaseType(string dbType, out bool upgrade)
        {
            try
            {
                upgrade = Upgrade(ref dbType);
                return (DatabaseType)Enum.Parse(typeof(DatabaseType), dbType, true);
            }
            catch
            {
            }
            upgrade = false;
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Upgrade a connection file.
        /// </summary>
        /// <param name="filePath">Path to existing file.</param>
        /// <param name="upgraded">Output, true if file was updated.</param>
        /// <returns>Original database type; DatabaseType.Unknown if there was an error.</returns>
        internal static DatabaseType Upgrade(string filePath, out bool upgraded)
        {
            var databaseType = DatabaseType.Unknown;
            upgraded = false;

            if (System.IO.File.Exists(filePath) && Path.GetExtension(filePath).Equals("." + Properties.Resources.FileExtension, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var document = XElement.Load(filePath);
                    var elem = document.Descendants("DatabaseType").FirstOrDefault();
                    if (elem != null)
                    {
                        databaseType = ConvertStringToDatabaseType(elem.Value, out upgraded);
                    }

                    elem = document.Descendants("TrustServerCertificate").FirstOrDefault();
                    if (elem == null)
                    {
                        elem = document.Descendants("ConnectionFile").FirstOrDefault();
                        if (elem != null)
                        {
                            elem.SetElementValue("TrustServerCertificate", true);
                            upgraded = true;
                        }
                    }

                    if (upgraded)
                    {
                        document.Save(filePath);
                    }
                }
                catch (Exception)
                {
                    upgraded = false;
                }
            }

            return databaseType;
        }

        /// <summary>
        /// Reads a .sdeconnect file
        /// </summary>
        private void ReadConnectionFile()
        {
            try
            {
                Upgrade(_file, out _upgradeConnectionFile);

                // read connections file
                var table = new ConnectionFileDataSet.ConnectionFileDataTable();
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(_file);
                var nodes = xmlDoc.GetElementsByTagName("ConnectionFile");
                if (nodes.Count > 0)
                {
                    var childNodes = nodes.Item(0).ChildNodes;
                    if (childNodes.Count == table.Columns.Count)
                    {
                        var items = new object[table.Columns.Count];
                        for (int i = 0; i < childNodes.Count; i++)
                        {
                            var childNode = childNodes.Item(i);
                            items[table.Columns[childNode.Name].Ordinal] = childNode.InnerText;
                        }
                        table.Rows.Add(items);
                    }
                }

                if (table.Rows.Count == 1)
                {
                    var cfrow = (ConnectionFileDataSet.ConnectionFileRow)table.Rows[0];
                    _server = cfrow.Server;
                    _database = cfrow.Database;
                    _authentication = ConvertStringToAuthenticationType(cfrow.Authentication);
                    _username = cfrow.Username;
                    _password = cfrow.Password;
                    _databaseType = ConvertStringToDatabaseType(cfrow.DatabaseType, out _upgradeConnectionFile);
                    switch (_databaseType)
                    {
                        case DatabaseType.PostGis:
                            _port = int.Parse(cfrow.Port);
                            _sslMode = ConvertStringToSslMode(cfrow.SSLMode);
                            _trustServerCertificate = cfrow.TrustServerCertificate;
                            break;
                        case DatabaseType.MssqlSpatial:
                        case DatabaseType.MssqlNonSpatial:
                        case DatabaseType.Oracle:
                        case DatabaseType.DB2:
                        case DatabaseType.Informix:
                            // handled above
                            break;
                    }

                    if (_upgradeConnectionFile)
                        WriteConnectionFile();
                }
            }
            catch
            {
                // do not handle exception here as we want the user to get a more useful error message
                throw;
            }
        }

        private static bool Upgrade(ref string dbType)
        {
            switch (dbType)
            {
                case "SQLServerSpatial":            // deprecated values
                case "SqlServerSpatial":            // apparently invalid expression, also deprecated
                    dbType = "MssqlSpatial";         // upgrade
                    return true;
                case "SQLServerNonSpatial":            // deprecated values
                case "SqlServerNonSpatial":            // apparently invalid expression, also deprecated
                    dbType = "MssqlNonSpatial";         // upgrade
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the string to its SslMode enum equivalent.
        /// </summary>
        /// <param name="sslModeString">The SSL mode string.</param>
        /// <returns>
        /// The SslMode enum equivalent of the string representation of the SSL Mode otherwise SslMode.Prefer if the string is not valid.
        /// </returns>
        private SslMode ConvertStringToSslMode(string sslModeString)
        {
            try
            {
                return (SslMode)Enum.Parse(typeof(SslMode), sslModeString);
            }
            catch
            {
                return SslMode.Prefer;
            }
        }

        /// <summary>
        /// Gets or sets the server (instance) this object refers to
        /// </summary>
        internal string Server { get { return _server; } set { _server = value; } }

        /// <summary>
        /// Gets or sets the port number this object refers to
        /// </summary>
        internal int Port { get { return _port; } set { _port = value; } }

        internal SslMode SslMode { get { return _sslMode; } set { _sslMode = value; } }

        internal bool TrustServerCertificate { get { return _trustServerCertificate; } set { _trustServerCertificate = value; } }

        /// <summary>
        /// Gets or sets the database this object refers to
        /// </summary>
        internal string Database { get { return _database; } set { _database = value; } }

        /// <summary>
        /// Gets or sets the authentication type (Windows or Database authentication)
        /// </summary>
        internal AuthenticationType AuthenticationType { get { return _authentication; } set { _authentication = value; } }

        /// <summary>
        /// Gets or sets the user name to use for database authentication. Not relevant for Windows authentication
        /// </summary>
        internal string Username { get { return _username; } set { _username = value; } }

        /// <summary>
        /// Gets or sets the password for database authentication. Not relevant for Windows authentication
        /// </summary>
        internal string Password { get { return _password; } set { _password = value; } }

        internal DatabaseType DatabaseType { get { return _databaseType; } set { _databaseType = value; } }

        /// <summary>
        /// Gets or sets the file name of the .sdeconnect file
        /// </summary>
        internal string File { get { return _file; } set { _file = value; } }

        /// <summary>
        /// Returns the SQL server connection string for this connection file. This is suitable for use with an ADO.NET based connection
        /// </summary>
        internal string ConnectionString
        {
            get
            {
                switch (DatabaseType)
                {
                    default:
                        throw new Exception(string.Format("Database type ({0}) not handled.", DatabaseType));
                    case DatabaseType.MssqlSpatial:
                    case DatabaseType.MssqlNonSpatial:
                        if (AuthenticationType == AuthenticationType.DatabaseAuthentication)
                        {
                            return "Data Source=" + Server + ";Initial Catalog=" + Database + ";User Id=" + Username + ";Password=" + Password + ";";
                        }
                        return "Server=" + Server + ";Integrated Security=True;Initial Catalog=" + Database;
                    case DatabaseType.PostGis:
                        return string.Format("Server={0};Port={1};Database={2};User Id={3};Password={4};Sslmode={5}{6}", Server, Port, Database, Username, Password, Enum.GetName(typeof(SslMode), SslMode), (TrustServerCertificate ? ";Trust Server Certificate=true" : string.Empty));
                }
            }
        }

        /// <summary>
        /// Validates all parameter values
        /// </summary>
        /// <returns>An error string or null if there are no errors</returns>
        public string Error
        {
            get
            {
                if (string.IsNullOrEmpty(ValidateServer())
                    && string.IsNullOrEmpty(ValidateUsername())
                    && string.IsNullOrEmpty(ValidatePassword())
                    && string.IsNullOrEmpty(ValidateDatabase())
                    && string.IsNullOrEmpty(ValidateConnectionFile())
                    && ((AuthenticationType == AuthenticationType.DatabaseAuthentication)
                        || (AuthenticationType == AuthenticationType.WindowsAuthentication)))
                    return null;
                return "Error in connection file";
            }
        }

        /// <summary>
        /// Gets an error string for the given column.
        /// </summary>
        /// <param name="columnName">The column (parameter value) to validate</param>
        /// <returns>An error string or null if there is no error for the specified column</returns>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case "Server":
                        result = ValidateServer();
                        break;
                    case "Port":
                        result = ValidatePort();
                        break;
                    case "Username":
                        result = ValidateUsername();
                        break;
                    case "Password":
                        result = ValidatePassword();
                        break;
                    case "Database":
                        result = ValidateDatabase();
                        break;
                    case "ConnectionFile":
                        result = ValidateConnectionFile();
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Validates the server name
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidateServer()
        {
            if (string.IsNullOrEmpty(_server))
                return "Server required";
            return null;
        }

        /// <summary>
        /// Validates the port number
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidatePort()
        {
            if ((DatabaseType == DatabaseType.PostGis) && (Port < 1 || Port > 65535))
                return "Invalid port";
            return null;
        }

        /// <summary>
        /// Validates the user name
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidateUsername()
        {
            if (_authentication == AuthenticationType.DatabaseAuthentication && string.IsNullOrEmpty(_username))
                return "User name required";
            return null;
        }

        /// <summary>
        /// Validate password
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidatePassword()
        {
            return null;
        }

        /// <summary>
        /// Validate the database name
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidateDatabase()
        {
            if (string.IsNullOrEmpty(_database))
                return "Database required";
            return null;
        }

        /// <summary>
        /// Validate the connection file
        /// </summary>
        /// <returns>An error string or null if there is no error</returns>
        private string ValidateConnectionFile()
        {
            if (string.IsNullOrEmpty(_file))
                return "File required";
            return null;
        }

        /// <summary>
        /// Creates an IWorkspaceName representation of this object.
        /// </summary>
        /// <param name="addFileToDeleteList">TRUE to add the file name to the list of files to delete, FALSE to not.</param>
        /// <param name="dir">The directory to create a temporary file in. If not specified, uses environment tempoary directory.</param>
        /// <returns>An IWorkspaceName object that is the representation of the this object, or null if it couldn't be created</returns>
        /// <remarks>A temporary .sde file is created in the opersating system temp file folder.</remarks>
        public IWorkspaceName ToSdeConnectionFile(bool addFileToDeleteList, string dir = null)
        {
            var tempDir = Directory.Exists(dir) ? dir : Path.GetTempPath();
            string tempFile = Path.ChangeExtension(Path.GetFileName(File), "sde");
            string tempPath = Path.Combine(tempDir, tempFile);
            var wsFactory = new SdeWorkspaceFactoryClass() as IWorkspaceFactory;
            for (int i = 1 ; System.IO.File.Exists(tempPath); )
            {
                var files = new FileNamesClass();
                files.Add(tempPath);
                var sdeWsName = wsFactory.GetWorkspaceName(tempDir, files);
                if (IsMatchingSdeFile(sdeWsName))
                {
                    return sdeWsName;
                }
                tempFile = string.Format("{0}.{1}.sde", Path.GetFileNameWithoutExtension(File), i++);
                tempPath = Path.Combine(tempDir, tempFile);
            }
            if (!System.IO.File.Exists(tempPath))
            { 
                try
                {
                    var propertySet = ToConnectionProperties();
                    var workspaceName = wsFactory.Create(tempDir, tempFile, propertySet, GISquirrelExtension.Application.hWnd);
                    if (workspaceName != null && addFileToDeleteList)
                    {
                        TempFiles.FilesToDelete.Add(workspaceName.PathName);
                    }
                    return workspaceName;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Creates an IPropertySet representation of this object. The property set is suitable for use when connecting through an IWorkspaceFactory object
        /// </summary>
        /// <returns>An IPropertySet object that is the representation of the this object</returns>
        public IPropertySet ToConnectionProperties()
        {
            var propertySet = new PropertySetClass();
            string dbType = null;
            switch (DatabaseType)
            {
                case DatabaseType.MssqlSpatial:
                    dbType = "sqlserver";
                    break;
                case DatabaseType.PostGis:
                    dbType = "postgresql";
                    break;
            }
            propertySet.SetProperty("SERVER", Server);
            propertySet.SetProperty("INSTANCE", string.Format("sde:{0}:{1}", dbType, Server));
            propertySet.SetProperty("DBCLIENT", dbType);
            propertySet.SetProperty("DB_CONNECTION_PROPERTIES", Server);
            propertySet.SetProperty("DATABASE", Database);
            propertySet.SetProperty("IS_GEODATABASE", "false");
            propertySet.SetProperty("AUTHENTICATION_MODE", (AuthenticationType == AuthenticationType.WindowsAuthentication) ? "OSA" : "DBMS");
            propertySet.SetProperty("USER", Username);
            propertySet.SetProperty("PASSWORD", Password ?? string.Empty);
            propertySet.SetProperty("VERSION", string.Empty);
            propertySet.SetProperty("CONNPROP-REV", "Rev1.0");
            return propertySet;
        }

        private bool IsMatchingSdeFile(IWorkspaceName sdeWsName)
        {
            if (sdeWsName != null && sdeWsName.ConnectionProperties != null)
            {
                object names, values;
                sdeWsName.ConnectionProperties.GetAllProperties(out names, out values);
                string[] propNames = names as string[];
                object[] propValues;
                if ((propNames == null) || (((propValues = values as object[]) == null) || propNames.Length != propValues.Length))
                    return false;

                var propertySet = ToConnectionProperties();
                if (propertySet.Count != propNames.Length)
                    return false;
                for (int i = 0; i < propNames.Length; ++i)
                {
                    if (!string.Equals(propNames[i], "PASSWORD", StringComparison.OrdinalIgnoreCase))
                    {
                        string propValue = (propValues[i] ?? string.Empty).ToString();
                        if (!string.Equals((propertySet.GetProperty(propNames[i] ?? string.Empty) ?? string.Empty).ToString(), propValue))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ConnectionFile;
            return (other != null && DatabaseType == other.DatabaseType
                && Server == other.Server && Port == other.Port && SslMode == other.SslMode && TrustServerCertificate == other.TrustServerCertificate
                && Database == other.Database && AuthenticationType == other.AuthenticationType && Username == other.Username
                && Password == other.Password 
                && File == other.File
                );
        }

        public override int GetHashCode()
        {
            return WinApi.ComputeHash(DatabaseType, Server, Port, SslMode, TrustServerCertificate, Database, AuthenticationType, Username, Password, File);
        }
    }
}
