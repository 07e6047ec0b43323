/*
 * Holds static state shared by the other parts of the partial DbPgsql class: three SQL
 * common-table-expression fragments built only on pg_catalog, a compiled regex and a single WKB
 * reader. Each fragment starts with its own CTE name followed by "AS (", so it can be placed after
 * WITH or after a comma in a larger query. The fragments produce rows with the same column names
 * as PostgreSQL's information_schema.view_table_usage, view_column_usage and columns views.
 * Because the fields are static and read-only or set once at type load, every DbPgsql instance
 * shares the same strings, regex and reader.
 */
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.ADF;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.ADF.CATIDs;
using NetTopologySuite.IO;
using NpgsqlTypes;
using Npgsql;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    internal partial class DbPgsql : DbBaseClass
    {
        /// <summary>
        /// CTE "vtu": one row per pair of a view or materialized view and a relation it reads from.
        /// dv links the view to its rewrite rule through an internal ('i') dependency, and dt,
        /// matched on the same rule (dv.objid = dt.objid), lists the relations that rule
        /// references. The check dv.refobjid &lt;&gt; dt.refobjid drops the view's dependency on
        /// itself. Referenced relations may be tables, views, materialized views or foreign tables,
        /// and they appear only when the current user has USAGE on their owner role. DISTINCT
        /// collapses the many per-column dependencies of one rule on one table into a single row.
        /// </summary>
        private static readonly string InformationSchemaViewTableUsageCte = "vtu AS (SELECT DISTINCT current_database()::information_schema.sql_identifier AS view_catalog,nv.nspname::information_schema.sql_identifier AS view_schema,v.relname::information_schema.sql_identifier AS view_name,current_database()::information_schema.sql_identifier AS table_catalog,nt.nspname::information_schema.sql_identifier AS table_schema,t.relname::information_schema.sql_identifier AS table_name FROM pg_namespace nv,pg_class v,pg_depend dv,pg_depend dt,pg_class t,pg_namespace nt WHERE nv.oid = v.relnamespace AND v.relkind IN ('v'::\"char\",'m'::\"char\") AND v.oid = dv.refobjid AND dv.refclassid = 'pg_class'::regclass::oid AND dv.classid = 'pg_rewrite'::regclass::oid AND dv.deptype = 'i'::\"char\" AND dv.objid = dt.objid AND dv.refobjid <> dt.refobjid AND dt.classid = 'pg_rewrite'::regclass::oid AND dt.refclassid = 'pg_class'::regclass::oid AND dt.refobjid = t.oid AND t.relnamespace = nt.oid AND (t.relkind = ANY (ARRAY['r'::\"char\",'v'::\"char\",'m'::\"char\",'f'::\"char\"])) AND pg_has_role(t.relowner, 'USAGE'::text))";
        /// <summary>
        /// CTE "vcu": the same view-to-relation dependency walk as "vtu", narrowed to columns. It
        /// joins pg_attribute on dt.refobjsubid = a.attnum, so each column the rule depends on
        /// gives a row. DISTINCT removes repeats of the same column.
        /// </summary>
        private static readonly string InformationSchemaViewColumnUsageCte = "vcu AS (SELECT DISTINCT current_database()::information_schema.sql_identifier AS view_catalog,nv.nspname::information_schema.sql_identifier AS view_schema,v.relname::information_schema.sql_identifier AS view_name,current_database()::information_schema.sql_identifier AS table_catalog,nt.nspname::information_schema.sql_identifier AS table_schema,t.relname::information_schema.sql_identifier AS table_name,a.attname::information_schema.sql_identifier AS column_name FROM pg_namespace nv,pg_class v,pg_depend dv,pg_depend dt,pg_class t,pg_namespace nt,pg_attribute a WHERE nv.oid = v.relnamespace AND v.relkind IN('v'::\"char\",'m'::\"char\") AND v.oid = dv.refobjid AND dv.refclassid = 'pg_class'::regclass::oid AND dv.classid = 'pg_rewrite'::regclass::oid AND dv.deptype = 'i'::\"char\" AND dv.objid = dt.objid AND dv.refobjid <> dt.refobjid AND dt.classid = 'pg_rewrite'::regclass::oid AND dt.refclassid = 'pg_class'::regclass::oid AND dt.refobjid = t.oid AND t.relnamespace = nt.oid AND(t.relkind = ANY(ARRAY['r'::\"char\",'v'::\"char\",'m'::\"char\",'f'::\"char\"])) AND t.oid = a.attrelid AND dt.refobjsubid = a.attnum AND pg_has_role(t.relowner, 'USAGE'::text))";
        /// <summary>
        /// CTE "col": one row per live user column of a table, view, materialized view or foreign
        /// table. The condition attnum &gt; 0 excludes system columns, and dropped columns are
        /// filtered out. Temp schemas of other sessions are skipped. A column is visible when the
        /// user has USAGE on the owner role or any listed column privilege. data_type resolves
        /// domains to their base type, reports array types as 'ARRAY', and reports types outside
        /// pg_catalog as 'USER-DEFINED'. The identity and generation columns are constants. Because
        /// AND binds tighter than OR, is_updatable is always 'YES' for plain tables and depends on
        /// pg_column_is_updatable only for the other kinds.
        /// </summary>
        private static readonly string InformationSchemaColumnsCte = "col AS (SELECT current_database()::information_schema.sql_identifier AS table_catalog,nc.nspname::information_schema.sql_identifier AS table_schema,c.relname::information_schema.sql_identifier AS table_name,a.attname::information_schema.sql_identifier AS column_name,a.attnum::information_schema.cardinal_number AS ordinal_position,pg_get_expr(ad.adbin, ad.adrelid)::information_schema.character_data AS column_default,CASE WHEN a.attnotnull OR t.typtype = 'd'::\"char\" AND t.typnotnull THEN 'NO'::text ELSE 'YES'::text END::information_schema.yes_or_no AS is_nullable,CASE WHEN t.typtype = 'd'::\"char\" THEN CASE WHEN bt.typelem <> 0::oid AND bt.typlen = '-1'::integer THEN 'ARRAY'::text WHEN nbt.nspname = 'pg_catalog'::name THEN format_type(t.typbasetype, NULL::integer) ELSE 'USER-DEFINED'::text END ELSE CASE WHEN t.typelem <> 0::oid AND t.typlen = '-1'::integer THEN 'ARRAY'::text WHEN nt.nspname = 'pg_catalog'::name THEN format_type(a.atttypid, NULL::integer) ELSE 'USER-DEFINED'::text END END::information_schema.character_data AS data_type,information_schema._pg_char_max_length(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS character_maximum_length,information_schema._pg_char_octet_length(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS character_octet_length,information_schema._pg_numeric_precision(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS numeric_precision,information_schema._pg_numeric_precision_radix(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS numeric_precision_radix,information_schema._pg_numeric_scale(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS numeric_scale,information_schema._pg_datetime_precision(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.cardinal_number AS datetime_precision,information_schema._pg_interval_type(information_schema._pg_truetypid(a.*, t.*),information_schema._pg_truetypmod(a.*, t.*))::information_schema.character_data AS interval_type,NULL::integer::information_schema.cardinal_number AS interval_precision,NULL::character varying::information_schema.sql_identifier AS character_set_catalog,NULL::character varying::information_schema.sql_identifier AS character_set_schema,NULL::character varying::information_schema.sql_identifier AS character_set_name,CASE WHEN nco.nspname IS NOT NULL THEN current_database()ELSE NULL::name END::information_schema.sql_identifier AS collation_catalog,nco.nspname::information_schema.sql_identifier AS collation_schema,co.collname::information_schema.sql_identifier AS collation_name,CASE WHEN t.typtype = 'd'::\"char\" THEN current_database() ELSE NULL::name END::information_schema.sql_identifier AS domain_catalog,CASE WHEN t.typtype = 'd'::\"char\" THEN nt.nspname ELSE NULL::name END::information_schema.sql_identifier AS domain_schema,CASE WHEN t.typtype = 'd'::\"char\" THEN t.typname ELSE NULL::name END::information_schema.sql_identifier AS domain_name,current_database()::information_schema.sql_identifier AS udt_catalog,COALESCE(nbt.nspname, nt.nspname)::information_schema.sql_identifier AS udt_schema,COALESCE(bt.typname, t.typname)::information_schema.sql_identifier AS udt_name,NULL::character varying::information_schema.sql_identifier AS scope_catalog,NULL::character varying::information_schema.sql_identifier AS scope_schema,NULL::character varying::information_schema.sql_identifier AS scope_name,NULL::integer::information_schema.cardinal_number AS maximum_cardinality,a.attnum::information_schema.sql_identifier AS dtd_identifier,'NO'::character varying::information_schema.yes_or_no AS is_self_referencing,'NO'::character varying::information_schema.yes_or_no AS is_identity,NULL::character varying::information_schema.character_data AS identity_generation,NULL::character varying::information_schema.character_data AS identity_start,NULL::character varying::information_schema.character_data AS identity_increment,NULL::character varying::information_schema.character_data AS identity_maximum,NULL::character varying::information_schema.character_data AS identity_minimum,NULL::character varying::information_schema.yes_or_no AS identity_cycle,'NEVER'::character varying::information_schema.character_data AS is_generated,NULL::character varying::information_schema.character_data AS generation_expression,CASE WHEN c.relkind = 'r'::\"char\" OR (c.relkind = ANY (ARRAY['v'::\"char\",'m'::\"char\",'f'::\"char\"])) AND pg_column_is_updatable(c.oid::regclass,a.attnum,false) THEN 'YES'::text ELSE 'NO'::text END::information_schema.yes_or_no AS is_updatable FROM pg_attribute a LEFT JOIN pg_attrdef ad ON a.attrelid = ad.adrelid AND a.attnum = ad.adnum JOIN (pg_class c JOIN pg_namespace nc ON c.relnamespace = nc.oid) ON a.attrelid = c.oid JOIN (pg_type t JOIN pg_namespace nt ON t.typnamespace = nt.oid) ON a.atttypid = t.oid LEFT JOIN (pg_type bt JOIN pg_namespace nbt ON bt.typnamespace = nbt.oid) ON t.typtype = 'd'::\"char\" AND t.typbasetype = bt.oid LEFT JOIN (pg_collation co JOIN pg_namespace nco ON co.collnamespace = nco.oid) ON a.attcollation = co.oid AND (nco.nspname <> 'pg_catalog'::name OR co.collname <> 'default'::name) WHERE NOT pg_is_other_temp_schema(nc.oid) AND a.attnum > 0 AND NOT a.attisdropped AND (c.relkind = ANY (ARRAY['r'::\"char\",'v'::\"char\",'m'::\"char\",'f'::\"char\"])) AND (pg_has_role(c.relowner, 'USAGE'::text) OR has_column_privilege(c.oid,a.attnum,'SELECT, INSERT, UPDATE, REFERENCES'::text)))";
        /// <summary>
        /// Matches a parenthesised run of digits, for example "(255)" in "character varying(255)".
        /// Types without a length modifier, such as "text", give no match.
        /// </summary>
        private static Regex _textFieldTypeReplaceLengthRegex = new Regex(@"\([0-9]+\)", RegexOptions.Compiled);
        /// <summary>
        /// One reader shared by all instances, used to turn well-known-binary geometry bytes into
        /// NetTopologySuite geometries.
        /// </summary>
        private static WKBReader _wkbReader = new WKBReader();
    }
}
