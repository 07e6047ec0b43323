/*
 * Abstract base for the database classes (DbPgsql, DbMssqlSpatial and DbMssqlNonSpatial appear in
 * its dictionary). It fixes the names of the metadata and domains tables and their columns, holds
 * the regular expressions that strip the date keyword from where clauses, and turns stored text
 * into enums, geometry types and spatial references. Name sanitizing works here but reads its
 * character lists from the subclass's InvalidCharacters and InvalidStartingCharacters. Connection,
 * SQL, metadata, table, geometry and editing work is declared abstract. Many virtual members throw
 * NotSupportedException, so those features work only on a class that overrides them. The only
 * mutable instance state is _userGroups, which GetUserGroups replaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// What every database class shares: the names of the metadata and domains tables and their
    /// columns, the date rewriting of where clauses, the enum and name helpers, and the members
    /// each database overrides.
    /// </summary>
    internal abstract class DbBaseClass
    {
        /// <summary>
        /// Chooses the kind of object ObjectExistsTransaction looks for. What Both matches is up to
        /// each subclass's query.
        /// </summary>
        internal enum ObjectTypes
        {
            Table,
            View,
            Both
        }

        #region Metadata and domains tables

        /// <summary>
        /// These readonly instance fields are the unquoted, lower-case names that subclasses build
        /// their metadata SQL from. They run through the sortorder column below.
        /// </summary>
        protected readonly string _featureClassTableName = "arcsquirrelmetadata";
        protected readonly string _featureClassNameColumn = "fcname";
        protected readonly string _featureClassDataSourceSchemaColumn = "datasourceschema";
        protected readonly string _featureClassDataSourceColumn = "datasource";
        protected readonly string _featureClassDataSourceTypeColumn = "datasourcetype";
        protected readonly string _featureClassEditingGroupColumn = "editinggroup";
        protected readonly string _featureClassIdColumnColumn = "idcolumn";
        protected readonly string _featureClassGeometryColumnColumn = "geometrycolumn";
        protected readonly string _featureClassGeometryTypeColumn = "geometrytype";
        protected readonly string _featureClassSpatialReferenceColumn = "spatialreference";
        protected readonly string _featureClassMetadataColumn = "metadata";

        /// <summary>
        /// The domains table also names its feature class column fcname, the same text as the
        /// metadata table's name column.
        /// </summary>
        protected readonly string _domainsTableName = "arcsquirreldomains";
        protected readonly string _domainFeatureClassNameColumn = "fcname";
        protected readonly string _domainColumnNameColumn = "columnname";
        protected readonly string _domainTypeColumn = "domaintype";
        protected readonly string _domainSplitPolicyColumn = "splitpolicy";
        protected readonly string _domainMergePolicyColumn = "mergepolicy";
        protected readonly string _lutSchemaColumn = "lutschema";
        protected readonly string _lutNameColumn = "lutname";
        /// <summary>
        /// LutNameFromDomainName puts this prefix in front of a domain name before it formats the
        /// table name.
        /// </summary>
        protected readonly string _lutNamePrefix = "lut_";
        protected readonly string _rangeDomainMinValueColumn = "minvalue";
        protected readonly string _rangeDomainMaxValueColumn = "maxvalue";
        protected readonly string _codedDomainValueColumn = "code";
        protected readonly string _codedDomainNameColumn = "name";
        protected readonly string _codedDomainSortOrderColumn = "sortorder";

        /// <summary>
        /// Only the two table names are internal. The domain column names below are protected, for
        /// subclasses alone.
        /// </summary>
        internal string FeatureClassTableName { get { return _featureClassTableName; } }
        internal string DomainsTableName { get { return _domainsTableName; } }
        protected string DomainFeatureClassNameColumn { get { return _domainFeatureClassNameColumn; } }
        protected string DomainSplitPolicyColumn { get { return _domainSplitPolicyColumn; } }
        protected string DomainMergePolicyColumn { get { return _domainMergePolicyColumn; } }
        protected string DomainTypeColumn { get { return _domainTypeColumn; } }

        #endregion

        #region Dates in where clauses

        // The host writes date literals as date 'yyyy-mm-dd hh:mm:ss'; both databases take the
        // quoted text alone and convert it to the column's type.
        protected static readonly Regex DateQryReplaceRegexEqual = new Regex(@"(?<![<>!])=\s*date\s*'(?<date>[^']*)'", RegexOptions.IgnoreCase);
        /// <summary>
        /// This is the replacement for DateQryReplaceRegexEqual. It keeps the equals sign and the
        /// quoted text and drops the date keyword, so "d = date 'X'" becomes "d = 'X'". The
        /// lookbehind in that pattern skips the '=' inside &lt;=, &gt;= and !=, which leaves those
        /// operators to the other pattern.
        /// </summary>
        protected static readonly string DateQryReplaceStringEqual = "= '${date}'";
        /// <summary>
        /// The operator is captured so that DateQryReplaceStringOtherOps can write it back: "d
        /// &gt;= date 'X'" becomes "d &gt;= 'X'". IgnoreCase lets DATE or Date match. In both
        /// patterns, [^']* accepts only quoted text without an apostrophe, and an empty literal ''
        /// matches too.
        /// </summary>
        protected static readonly Regex DateQryReplaceRegexOtherOps = new Regex(@"(?<op><>|!=|<=|>=|<|>)\s*date\s*'(?<date>[^']*)'", RegexOptions.IgnoreCase);
        protected static readonly string DateQryReplaceStringOtherOps = "${op} '${date}'";

        #endregion

        #region Names

        /// <summary>
        /// Per database class: the characters a name may not start with (key) and the characters
        /// it may not hold (value).
        /// </summary>
        internal static readonly Dictionary<Type, KeyValuePair<string, string>> InvalidCharactersDictionary = new Dictionary<Type, KeyValuePair<string, string>>
        {
            { typeof(DbPgsql), new KeyValuePair<string, string>("0123456789$", " !\"#%&'()*+,-./:;<=>?@[\\]^`{|}~") },
            { typeof(DbMssqlSpatial), new KeyValuePair<string, string>("0123456789$", " !\"%&'()*+,-./:;<=>?[\\]^`{|}~") },
            { typeof(DbMssqlNonSpatial), new KeyValuePair<string, string>("0123456789$", " !\"%&'()*+,-./:;<=>?[\\]^`{|}~") }
        };

        /// <summary>
        /// Matches each character that may not stand in an object name of the connection's database.
        /// </summary>
        internal Regex InvalidObjectNameCharacters(ConnectionFile connectionFile)
        {
            // Builds one character class from InvalidCharacters. Regex.Escape escapes characters
            // such as [, \, ^ and whitespace but not ], so ] is escaped by hand to keep it from
            // closing the class early. The connection file argument plays no part in the pattern.
            return new Regex("[" + Regex.Escape(InvalidCharacters ?? string.Empty).Replace("]", @"\]") + "]");
        }

        /// <summary>
        /// Removes the characters a name may not hold, and with checkStart those it may not start with.
        /// </summary>
        internal string SanitizeObjectName(string name, bool checkStart)
        {
            // A null or empty name comes back unchanged.
            if (string.IsNullOrEmpty(name))
                return name;
            string invalid = InvalidCharacters ?? string.Empty;
            // Every occurrence of an invalid character is dropped wherever it stands. A null
            // InvalidCharacters drops nothing.
            string result = new string(name.Where(c => invalid.IndexOf(c) < 0).ToArray());
            if (checkStart)
                result = result.TrimStart((InvalidStartingCharacters ?? string.Empty).ToCharArray());
            return result;
        }

        /// <summary>
        /// Holds the Windows group names of a user. It starts empty and is replaced by
        /// GetUserGroups, so it is never null for subclasses that read it.
        /// </summary>
        protected List<string> _userGroups = new List<string>();

        /// <summary>
        /// The schema a user's unqualified names fall in, asked of the database when none is known
        /// yet; the global default when the database gives none.
        /// </summary>
        internal string GetUserDefaultSchema(string currentSchema)
        {
            // Only a null or empty schema sends the question to ReadUserDefaultSchema, so a known
            // schema costs no query. For example, null with a null answer yields
            // GlobalDefaultSchema, while "gis" comes back as "gis".
            if (string.IsNullOrEmpty(currentSchema))
                currentSchema = ReadUserDefaultSchema();
            return string.IsNullOrEmpty(currentSchema) ? GlobalDefaultSchema : currentSchema;
        }

        /// <summary>
        /// The database's default schema for the connection's user, or null when it gives none.
        /// </summary>
        protected abstract string ReadUserDefaultSchema();

        /// <summary>
        /// Keeps the names of the Windows groups of the identity.
        /// </summary>
        internal void GetUserGroups(WindowsIdentity identity)
        {
            // A null Groups gives an empty list. Translate throws IdentityNotMappedException for a
            // group SID with no account name. The list is assigned only after every group has been
            // translated, so in that case the previous list stays in place.
            _userGroups = identity.Groups == null ? new List<string>()
                : identity.Groups.Select(g => g.Translate(typeof(NTAccount)).Value).ToList();
        }

        #endregion

        #region Enums

        internal static string EsriEnumValueToName(Enum value)
        {
            // Enum.GetName returns null for a value that no member of the enum has.
            return Enum.GetName(value.GetType(), value);
        }

        /// <summary>
        /// The names of an enum as a quoted SQL list, e.g. 'esriSPTGeometryRatio','esriSPTDuplicate'.
        /// </summary>
        internal static string EsriEnumToList<T>()
        {
            // Enum names are identifiers, so they hold no quote that would need escaping. The
            // order is that of Enum.GetNames, sorted by underlying value.
            return string.Join(",", Enum.GetNames(typeof(T)).Select(n => "'" + n + "'"));
        }

        internal static T EsriEnumNameToValue<T>(string name)
        {
            // Case is ignored. An unknown name throws ArgumentException, and a numeric string
            // parses to that number even when no member has it.
            return (T)Enum.Parse(typeof(T), name, true);
        }

        internal static DbFeatureClass.DataSourceTypeEnum ConvertDataSourceTypeToDataSourceEnum(string dataSourceType)
        {
            DbFeatureClass.DataSourceTypeEnum value;
            // Null, empty or unrecognized text yields Unknown instead of throwing. As with
            // Enum.Parse, a numeric string parses to its number.
            return Enum.TryParse(dataSourceType, true, out value) ? value : DbFeatureClass.DataSourceTypeEnum.Unknown;
        }

        /// <summary>
        /// Reads a stored geometry type: a display name (Point, Polygon) or an enum name.
        /// </summary>
        internal static esriGeometryType ConvertStringToEsriGeometryType(string geometryType)
        {
            esriGeometryType value;
            // The prefixed try comes first, so a display name like Polygon resolves to
            // esriGeometryPolygon. A full enum name fails that try, since
            // "esriGeometryesriGeometryPolygon" is no member, and then resolves on the second.
            // Anything else, null included, yields esriGeometryAny.
            if (Enum.TryParse("esriGeometry" + geometryType, true, out value) || Enum.TryParse(geometryType, true, out value))
                return value;
            return esriGeometryType.esriGeometryAny;
        }

        internal static ISpatialReference ConvertSridToSpatialReference(int srid)
        {
            // Follows the rules of CreateSpatialReference: an SRID of 0 or below, or one the
            // environment rejects with ArgumentException, yields an unknown coordinate system,
            // never null.
            return ArcObjectsUtilitiesClass.CreateSpatialReference(srid);
        }

        #endregion

        #region Connection and transactions

        /// <summary>
        /// Connections and transactions are left entirely to each database class. DbBaseClass holds
        /// no connection of its own.
        /// </summary>
        internal abstract void OpenConnection();
        internal abstract void CloseConnection();
        internal abstract ConnectionState ConnectionState { get; }
        internal abstract void BeginTransaction(IsolationLevel isolationLevel, bool commitPrevious);
        internal abstract void CommitTransaction();
        internal abstract void RollbackTransaction();
        internal abstract bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter);
        internal abstract IDataParameter CreateParameter(string columnName, object columnValue, string udtTypeName = null);
        /// <summary>
        /// The two overloads differ only in their second argument: one takes a value and the other
        /// a DbType. Both take an optional type name that defaults to null.
        /// </summary>
        internal abstract IDataParameter CreateParameter(string columnName, DbType columnType, string udtTypeName = null);

        #endregion

        #region Properties

        internal abstract string QuotePrefix { get; }
        internal abstract string QuoteSuffix { get; }
        internal abstract string SchemaSeparator { get; }
        internal abstract string IdColumnName { get; }
        internal abstract string GeometryColumnName { get; }
        /// <summary>
        /// GetUserDefaultSchema falls back on this when the database names no schema for the user.
        /// </summary>
        internal abstract string GlobalDefaultSchema { get; }
        internal abstract string UserDefaultSchema { get; }
        internal abstract string UserName { get; }
        internal abstract string FullUserName { get; }
        internal abstract string FeatureClassTableSchema { get; }
        internal abstract string DomainsTableSchema { get; }
        internal abstract string OgcMetadataTableSchema { get; }
        internal abstract bool CanBulkUpdate { get; }
        protected abstract string IdFieldType { get; }
        protected abstract string TextFieldType { get; }
        protected abstract string DefaultTextFieldType { get; }
        protected abstract string DefaultDateFieldType { get; }
        protected abstract string XMLDataType { get; }
        /// <summary>
        /// SanitizeObjectName and InvalidObjectNameCharacters read this and
        /// InvalidStartingCharacters, and both treat null as an empty list.
        /// </summary>
        protected abstract string InvalidCharacters { get; }
        protected abstract string InvalidStartingCharacters { get; }
        protected abstract string GeometryFieldType { get; }

        #endregion

        #region Names and SQL

        internal abstract string QuoteIdentifier(string identifier);
        internal abstract string UnquoteIdentifier(string identifier);
        /// <summary>
        /// Both formatters sanitize by default. LutNameFromDomainName passes true explicitly.
        /// </summary>
        internal abstract string FormatColumnName(string identifier, bool sanitize = true);
        internal abstract string FormatTableName(string identifier, bool sanitize = true);
        internal abstract string QualifyTableName(string schema, string table, bool quote = true);
        internal abstract string QualifyColumnName(string schema, string table, string column, bool quote = true);
        internal abstract string ParameterName(string name);
        internal abstract string ConvertEsriToDbFieldType(esriFieldType fieldType, int fieldLength);
        internal abstract void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName);
        internal abstract IField GetField(DataRow dr);

        #endregion

        #region Metadata and domains

        internal abstract bool HasMetadataTable();
        internal abstract void CreateMetadataTable();
        internal abstract void CreateMetadataTableOgc(bool silent = true);
        internal abstract bool HasDomainsTable();
        internal abstract void CreateDomainsTable();
        internal abstract bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true);
        internal abstract bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType);
        internal abstract string GetUniqueTableName(string schemaName, string tableName);
        internal abstract string GetMetadata(string dbFeatureClassName);
        internal abstract void SetMetadata(string dbFeatureClassName, string metadata);
        internal abstract void InsertFeatureClass(DbFeatureClass dbFClass);
        internal abstract void UpdateFeatureClass(DbFeatureClass dbFClass, string originalName);
        internal abstract void DeleteFeatureClass(string dbFeatureClassName);
        internal abstract int CountFeatureClass(DbFeatureClass dbFClass);
        internal abstract DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable();

        /// <summary>
        /// The base version throws NotSupportedException. Only a database class that overrides it
        /// can compare domains, so callers must hold such a class. lutName is ref, so an override
        /// can hand a different lookup table name back to the caller.
        /// </summary>
        internal virtual bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string lutSchema, ref string lutName, bool showMsg)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the lut table name for a domain name
        /// </summary>
        internal virtual string LutNameFromDomainName(string domainName)
        {
            // For example, domain "Land Use" becomes "lut_Land_Use" before FormatTableName
            // sanitizes and formats it. Only spaces are replaced here; every other character is
            // left to FormatTableName. Null or empty skips the prefix and reaches FormatTableName
            // as it is.
            string lutName = !string.IsNullOrEmpty(domainName) ? _lutNamePrefix + domainName.Replace(' ', '_') : domainName;
            return FormatTableName(lutName, true);
        }

        #endregion

        #region Tables and views

        /// <summary>
        /// The ObjectTypes value chooses whether a table, a view or both are looked for.
        /// </summary>
        internal abstract bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName);
        internal abstract DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass);
        internal abstract DataView TableColumns(DbFeatureClass dbFClass);
        internal abstract int FeatureCount(DbFeatureClass dbFClass);
        internal abstract void DeleteTable(string schemaName, string tableName, bool cleanMetadata);
        internal abstract void AutoIncrementPk(DbFeatureClass dbFClass, bool value);
        internal abstract bool IsUpdatable(string schemaName, string objectName, ref string reason);
        internal abstract string GetColumnDefault(string columnDefault);
        internal abstract string SetColumnDefault(string tableSchema, string tableName, IField field);
        internal abstract void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true);
        internal abstract bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true);
        internal abstract IEnvelope Envelope(DbFeatureClass dbFClass);
        internal abstract IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass);
        internal abstract IDataReader FeatureCountBySrid(DbFeatureClass dbFClass);

        /// <summary>
        /// The base version does no work and returns true, so callers see success on any database
        /// class that does not override it.
        /// </summary>
        internal virtual bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope newBounds, bool showMsg = true)
        {
            return true;
        }

        /// <summary>
        /// Most virtual members from here to the end of the region throw NotSupportedException in
        /// the base. Each one works only on a database class that overrides it.
        /// </summary>
        internal virtual DatabaseType DatabaseType()
        {
            throw new NotSupportedException();
        }

        internal virtual List<string> DatasetNames()
        {
            throw new NotSupportedException();
        }

        internal virtual DbFeatureClass DatasetDetails(string dbFeatureClassName)
        {
            throw new NotSupportedException();
        }

        internal virtual DataTable GetSchemas()
        {
            throw new NotSupportedException();
        }

        internal virtual DataTable GetTables(string schemaName)
        {
            throw new NotSupportedException();
        }

        internal virtual DataTable GetColumns(string schemaName, string tableName)
        {
            throw new NotSupportedException();
        }

        internal virtual Dictionary<string, KeyValuePair<bool, string[]>> GetIndexes(string schemaName, string tableName)
        {
            throw new NotSupportedException();
        }

        internal virtual string GetViewDefinition(string viewSchema, string viewName)
        {
            throw new NotSupportedException();
        }

        protected virtual List<TableInfo> GetViewTables(DbFeatureClass dbFClass, IDbCommand cmd)
        {
            // Forwards to the ref overload, so a database class may override either one. Here cmd
            // is a local copy, so a command that the ref overload creates or replaces is not seen
            // by this overload's caller.
            return GetViewTables(dbFClass, ref cmd);
        }

        protected virtual List<TableInfo> GetViewTables(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            throw new NotSupportedException();
        }

        protected virtual List<TableInfo> GetViewSpatialTables(DbFeatureClass dbFClass, IDbCommand cmd)
        {
            // Uses the same forwarding as GetViewTables, so a command replaced inside the ref
            // overload stays local.
            return GetViewSpatialTables(dbFClass, ref cmd);
        }

        protected virtual List<TableInfo> GetViewSpatialTables(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            throw new NotSupportedException();
        }

        protected virtual Dictionary<TableInfo, Dictionary<string, int>> GetViewKeyColumns(DbFeatureClass dbFClass, IDbCommand cmd)
        {
            // Uses the same forwarding as GetViewTables. The result maps each table to a
            // dictionary of string keys to int values.
            return GetViewKeyColumns(dbFClass, ref cmd);
        }

        protected virtual Dictionary<TableInfo, Dictionary<string, int>> GetViewKeyColumns(DbFeatureClass dbFClass, ref IDbCommand cmd)
        {
            throw new NotSupportedException();
        }

        internal virtual List<SqlViewStatementElement> AnalyzeViewDefinition(string sql)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The element list is passed by ref, so an override can replace the caller's list while
        /// composing. newSchema and newName default to null.
        /// </summary>
        internal virtual string ComposeViewDefinition(ref List<SqlViewStatementElement> viewStatementElements, string newSchema = null, string newName = null)
        {
            throw new NotSupportedException();
        }

        internal virtual string GetViewDefinitionElement(string name, List<SqlViewStatementElement> viewStatementElements)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The list is again passed by ref, so an override's changes to it reach the caller.
        /// </summary>
        internal virtual void SetViewDefinitionElement(string name, string newValue, ref List<SqlViewStatementElement> viewStatementElements)
        {
            throw new NotSupportedException();
        }

        internal virtual string CreateView(string sql, string viewSchema, string viewName)
        {
            throw new NotSupportedException();
        }

        internal virtual string VerifySyntax(string sql)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Geometry type and SRID

        /// <summary>
        /// geometryColumn is ref in these four members, so a call can both read and update the
        /// column name the caller holds. tableSchema defaults to null and fromConstraintOnly to
        /// false.
        /// </summary>
        internal abstract esriGeometryType TableGeometryType(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false);
        internal abstract esriGeometryType RowSetGeometryType(string sql, ref string geometryColumn);
        internal abstract int? TableSrid(string tableName, ref string geometryColumn, string tableSchema = null, bool fromConstraintOnly = false);
        internal abstract int? RowSetSrid(string sql, ref string geometryColumn);

        #endregion

        #region Data access and editing

        internal abstract IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields, IEnvelope envelope, IFIDSet oids, string whereClause);
        internal abstract List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField);
        internal abstract void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate);
        internal abstract void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEdeditedBy, bool insertLastEditedDate);
        internal abstract void DeleteFeature(DbFeatureClass dbFClass, int id);
        internal abstract void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable);
        internal abstract void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature, string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate);
        internal abstract int LockAllFeatures(DbFeatureClass dbFClass);
        internal abstract int LockSelectedFeatures(DbFeatureClass dbFClass, string featureList);
        internal abstract void UnlockUsersFeatures(DbFeatureClass dbFClass);
        /// <summary>
        /// statusBar is optional and defaults to null. The result is an int.
        /// </summary>
        internal abstract int LoadData(DbFeatureClass dbFClass, List<string> sourceFullNames, Dictionary<string, string> fieldMap, string whereClause, IStatusBar statusBar = null);
        protected abstract object GetGeometry(IGeometry g);

        /// <summary>
        /// The base version throws NotSupportedException. defaultCmds is ref, so an override can
        /// add to or replace the caller's list as well as return the field list.
        /// </summary>
        protected virtual List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
