// The example host: does what ArcMap does with the add-in, and no more. It runs the add-in's
// registration functions (as the host's registration does), starts an application with the
// extensions registered for ArcMap, lists the root menus registered for ArcMap, opens a connection
// file as a plug-in data source and, as a COM caller would, edits a layer through
// IGISquirrelExtension.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SystemUI;
using Seldanix.GISquirrel;

namespace GISquirrelHost
{
    internal static class Program
    {
        /// <summary>
        /// Built once when the class is first used. Register and TypeOfId search only these types.
        /// </summary>
        private static readonly Type[] AddInTypes = LoadableTypes();

        /// <summary>
        /// The add-in's classes; those that need WPF cannot load here and are left out.
        /// </summary>
        private static Type[] LoadableTypes()
        {
            try
            {
                return typeof(GISquirrelExtension).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The exception's Types array holds null for each type that failed to load; only
                // the types that loaded are kept.
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        /// <summary>
        /// Filled in by IMenuDef.GetItemInfo with one menu item's ID, subtype and group flag.
        /// </summary>
        private class ItemDef : IItemDef
        {
            public bool Group { get; set; }
            public string ID { get; set; }
            public int SubType { get; set; }
        }

        private static int Main(string[] args)
        {
            // Checks arguments per command. "menus" needs nothing more, "read" needs a file, and
            // "edit" needs a file and a feature class. For example, "read" alone prints usage. An
            // unknown word followed by any argument passes this check and falls through the switch
            // to return 2.
            if (args.Length == 0 || (args[0] != "menus" && args.Length < 2) || (args[0] == "edit" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: GISquirrelHost menus\n" +
                    "       GISquirrelHost read <connection file> [<feature class> [<where clause>]]\n" +
                    "       GISquirrelHost edit <connection file> <feature class> <edit>...\n" +
                    "edits: move:<oid>:<x>:<y>  set:<oid>:<field>=<value>  insert:<x>:<y>[:<field>=<value>]  delete:<oid>");
                return 2;
            }
            // Registration runs before the application starts, as it does for the host.
            Register();
            ApplicationClass app = StartApplication();
            try
            {
                switch (args[0])
                {
                    case "menus":
                        PrintMenus(app);
                        return 0;
                    case "read":
                        return Read(args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
                    case "edit":
                        return Edit(app, args[1], args[2], args.Skip(3).ToArray());
                }
                return 2;
            }
            finally
            {
                // Every started extension is shut down, whichever command ran and even after an
                // exception.
                foreach (IExtension extension in app.Extensions)
                    extension.Shutdown();
            }
        }

        /// <summary>
        /// Calls the registration function of each COM-visible class (found on the class or a base
        /// class), with the class or its registry key.
        /// </summary>
        internal static void Register()
        {
            // Only public, concrete classes whose own ComVisible attribute is true are registered.
            // A class marked ComVisible(false), such as Sorter, is skipped, and so is a class
            // without the attribute, because the null-conditional gives null and not true.
            foreach (Type type in AddInTypes.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.GetCustomAttribute<ComVisibleAttribute>(false)?.Value == true))
            {
                try
                {
                    // Walks from the class up through its base classes. The first static method
                    // marked ComRegisterFunction is called once, and the loop then stops.
                    for (Type declaring = type; declaring != null; declaring = declaring.BaseType)
                    {
                        MethodInfo register = declaring.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.GetCustomAttribute<ComRegisterFunctionAttribute>() != null);
                        if (register != null)
                        {
                            // The register function's first parameter decides the argument: the
                            // Type itself, or a key string such as HKEY_CLASSES_ROOT\CLSID\{guid},
                            // where the tripled braces produce literal braces around the GUID.
                            bool byType = register.GetParameters()[0].ParameterType == typeof(Type);
                            register.Invoke(null, new object[] { byType ? (object)type : string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", type.GUID) });
                            break;
                        }
                    }
                }
                catch (TypeLoadException)
                {
                    // A class that holds a WPF window cannot load here.
                }
            }
        }

        private static Type TypeOfKey(string key)
        {
            // Keeps the key from its first '{' onward, so the key must contain the braced CLSID.
            // For example, "HKEY_CLASSES_ROOT\CLSID\{…}" gives "{…}".
            return TypeOfId(key.Substring(key.IndexOf('{')));
        }

        /// <summary>
        /// The class of a CLSID or full name.
        /// </summary>
        private static Type TypeOfId(string id)
        {
            Guid guid;
            // A GUID matches only types with an explicit Guid attribute, because every type has a
            // GUID. Any other id is looked up as a full type name in the add-in assembly, and an
            // unknown name gives null.
            return Guid.TryParse(id, out guid) ? AddInTypes.FirstOrDefault(t => t.GUID == guid && t.GetCustomAttribute<GuidAttribute>() != null)
                : typeof(GISquirrelExtension).Assembly.GetType(id);
        }

        internal static ApplicationClass StartApplication()
        {
            var app = new ApplicationClass();
            foreach (string key in MxExtension.Keys)
            {
                var extension = (IExtension)Activator.CreateInstance(TypeOfKey(key));
                object initializationData = app;
                // Each extension gets the application as its initialization data. It is then added
                // to app.Extensions, where Main's cleanup and FindExtensionByCLSID find it.
                extension.Startup(ref initializationData);
                app.Extensions.Add(extension);
                Console.WriteLine("Extension started: {0}", extension.Name);
            }
            return app;
        }

        private static void PrintMenus(IApplication app)
        {
            // Only the registered command bar types that are root-level menus are listed.
            foreach (Type menuType in MxCommandBars.Keys.Select(TypeOfKey).Where(t => typeof(IRootLevelMenu).IsAssignableFrom(t)))
            {
                IMenuDef menu;
                try
                {
                    menu = (IMenuDef)Activator.CreateInstance(menuType);
                }
                catch (Exception ex)
                {
                    // A menu that fails to construct is reported with the inner exception's
                    // message, and the listing goes on with the next menu.
                    Console.WriteLine("Menu {0}: cannot load here ({1})", menuType.Name, (ex.InnerException ?? ex).Message);
                    continue;
                }
                Console.WriteLine("Menu {0} ({1})", menu.Caption.Replace("&", string.Empty), menu.Name);
                for (int i = 0; i < menu.ItemCount; i++)
                {
                    // A new ItemDef for each item, so the group flag or ID of one item never
                    // carries over to the next.
                    var item = new ItemDef();
                    try
                    {
                        menu.GetItemInfo(i, item);
                        // A group flag prints a separator line before the item.
                        if (item.Group)
                            Console.WriteLine("  ----");
                        // The item ID is either a CLSID or a full class name; TypeOfId handles
                        // both.
                        Type commandType = TypeOfId(item.ID);
                        var command = (ICommand)Activator.CreateInstance(commandType);
                        command.OnCreate(app);
                        Console.WriteLine("  {0}: {1} [{2}]", commandType.Name, command.Caption.Replace("&", string.Empty), command.Enabled ? "enabled" : "disabled");
                    }
                    catch (Exception ex)
                    {
                        // Precedence makes this the ID, or "item i" when the ID is null.
                        Console.WriteLine("  {0}: cannot load here ({1})", item.ID ?? "item " + i, (ex.InnerException ?? ex).Message);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the connection file the way the host opens a plug-in data source: with the first
        /// registered factory helper that takes it.
        /// </summary>
        private static IFeatureWorkspace OpenWorkspace(string connectionFile)
        {
            // The helpers are created lazily and in key order, and FirstOrDefault stops at the
            // first one that accepts the file. Later helpers are never created.
            IPlugInWorkspaceFactoryHelper helper = PlugInWorkspaceFactoryHelpers.Keys.Select(k => (IPlugInWorkspaceFactoryHelper)Activator.CreateInstance(TypeOfKey(k)))
                .FirstOrDefault(h => h.IsWorkspace(connectionFile));
            if (helper == null)
                throw new ArgumentException(string.Format("{0} is not a connection file of the add-in", connectionFile));
            // Window handle 0 is passed to OpenFromFile.
            return (IFeatureWorkspace)new PlugInWorkspaceFactory(helper).OpenFromFile(connectionFile, 0);
        }

        private static int Read(string connectionFile, string featureClassName, string whereClause)
        {
            try
            {
                IFeatureWorkspace workspace = OpenWorkspace(connectionFile);
                // Without a feature class name, only the workspace's datasets are listed.
                if (featureClassName == null)
                {
                    IEnumDataset datasets = ((IWorkspace)workspace).get_Datasets(esriDatasetType.esriDTAny);
                    for (IDataset dataset = datasets.Next(); dataset != null; dataset = datasets.Next())
                        Console.WriteLine("{0} ({1})", dataset.Name, dataset.Category);
                    return 0;
                }
                PrintFeatureClass(workspace.OpenFeatureClass(featureClassName), whereClause);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: {0}", ex.Message);
                return 1;
            }
        }

        private static void PrintFeatureClass(IFeatureClass featureClass, string whereClause)
        {
            IFields fields = featureClass.Fields;
            for (int i = 0; i < fields.FieldCount; i++)
                Console.WriteLine("Field {0} {1}", fields.get_Field(i).Name, fields.get_Field(i).Type);
            IEnvelope extent = ((IGeoDataset)featureClass).Extent;
            Console.WriteLine("Extent {0} {1} {2} {3}", extent.XMin, extent.YMin, extent.XMax, extent.YMax);
            // A null filter makes FeatureCount and Search cover all rows.
            IQueryFilter filter = null;
            if (whereClause != null)
            {
                filter = new QueryFilterClass();
                filter.WhereClause = whereClause;
            }
            Console.WriteLine("Rows {0}", featureClass.FeatureCount(filter));
            PrintRows(featureClass.Search(filter, false), fields);
        }

        private static void PrintRows(IFeatureCursor cursor, IFields fields)
        {
            for (IFeature feature = cursor.NextFeature(); feature != null; feature = cursor.NextFeature())
            {
                // The OID and geometry fields are left out here because the OID is printed first
                // and the shape last. The invariant culture keeps decimal points as '.', so 1.5
                // prints as "1.5".
                var values = Enumerable.Range(0, fields.FieldCount)
                    .Where(i => fields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry && fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                    .Select(i => string.Format(CultureInfo.InvariantCulture, "{0}={1}", fields.get_Field(i).Name, feature.get_Value(i)));
                // The shape is printed in its text form, or as EMPTY when the feature has none.
                Console.WriteLine("{0} {1} {2}", feature.OID, string.Join(" ", values), feature.Shape == null ? "EMPTY" : ((GeometryBase)feature.Shape).Nts.AsText());
            }
        }

        /// <summary>
        /// Adds the feature class to the map as the host's Add Data does, edits it through the
        /// extension's COM API and prints the API's messages and the rows afterwards.
        /// </summary>
        private static int Edit(IApplication app, string connectionFile, string featureClassName, string[] edits)
        {
            try
            {
                IFeatureWorkspace workspace = OpenWorkspace(connectionFile);
                // The layer is added to the focus map before StartEditingLayer, which finds it by
                // the same name.
                IGeoFeatureLayer layer = new FeatureLayerClass();
                layer.FeatureClass = workspace.OpenFeatureClass(featureClassName);
                layer.Name = featureClassName;
                ((IMxDocument)app.Document).FocusMap.AddLayer(layer);

                // The extension is looked up by its ProgID string in a UID.
                UID extensionId = new UIDClass();
                extensionId.Value = "GISquirrelPlugin.GISquirrelExtension";
                var api = (IGISquirrelExtension)app.FindExtensionByCLSID(extensionId);
                IGeoFeatureLayer[] originalLayers = null, editLayers = null;
                string[] errors = null;
                // originalLayers, editLayers and errors are filled in by the call; errors is
                // printed whether or not it succeeded.
                bool started = api.StartEditingLayer(featureClassName, ref originalLayers, ref editLayers, ref errors, true);
                Console.WriteLine("StartEditingLayer: {0} {1}", started, string.Join("; ", errors));
                if (!started)
                    return 1;

                // Only the first edit layer is edited and printed.
                IFeatureClass editClass = editLayers[0].FeatureClass;
                Console.WriteLine("Edit layer {0}", editLayers[0].Name);
                PrintRows(editClass.Search(null, false), editClass.Fields);
                var workspaceEdit = (IWorkspaceEdit)((IDataset)editClass).Workspace;
                // All command-line edits go into one edit operation.
                workspaceEdit.StartEditOperation();
                // Each edit is split on ':'. For example, "move:3:10.5:20" becomes
                // ["move","3","10.5","20"].
                foreach (string edit in edits)
                    Apply(editClass, edit.Split(':'));
                workspaceEdit.StopEditOperation();

                bool stopped = api.StopEditing(true, ref errors);
                Console.WriteLine("StopEditing: {0} {1}", stopped, string.Join("; ", errors));
                // The original layer's feature class is read again, so the output shows what
                // reached the data source after StopEditing.
                PrintFeatureClass(layer.FeatureClass, null);
                return stopped ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: {0}", ex.Message);
                return 1;
            }
        }

        private static void Apply(IFeatureClass featureClass, string[] edit)
        {
            IFeature feature;
            // A missing part, such as "move:3", throws an exception that Edit catches and turns
            // into exit code 1.
            switch (edit[0])
            {
                case "move":
                    feature = featureClass.GetFeature(int.Parse(edit[1]));
                    feature.Shape = NewPoint(featureClass, edit[2], edit[3]);
                    feature.Store();
                    break;
                case "set":
                    feature = featureClass.GetFeature(int.Parse(edit[1]));
                    SetValue(feature, edit[2]);
                    feature.Store();
                    break;
                case "insert":
                    feature = featureClass.CreateFeature();
                    feature.Shape = NewPoint(featureClass, edit[1], edit[2]);
                    if (edit.Length > 3)
                        SetValue(feature, edit[3]);
                    feature.Store();
                    break;
                case "delete":
                    // A deleted feature needs no Store call.
                    featureClass.GetFeature(int.Parse(edit[1])).Delete();
                    break;
                default:
                    throw new ArgumentException("Unknown edit " + string.Join(":", edit));
            }
        }

        private static IGeometry NewPoint(IFeatureClass featureClass, string x, string y)
        {
            IPoint point = new PointClass();
            // Invariant culture, so "10.5" parses as ten and a half in any locale.
            point.X = double.Parse(x, CultureInfo.InvariantCulture);
            point.Y = double.Parse(y, CultureInfo.InvariantCulture);
            // The new point takes the feature class's spatial reference.
            point.SpatialReference = ((IGeoDataset)featureClass).SpatialReference;
            return point;
        }

        private static void SetValue(IFeature feature, string assignment)
        {
            // Splitting into at most two parts lets the value contain '=': "EXPR=a=b" gives field
            // "EXPR" and value "a=b".
            string[] parts = assignment.Split(new[] { '=' }, 2);
            int index = feature.Fields.FindField(parts[0]);
            // String fields take text and date fields a DateTime; every other field type is
            // converted to double, so "7" for an integer field becomes 7.0.
            Type type = feature.Fields.get_Field(index).Type == esriFieldType.esriFieldTypeString ? typeof(string)
                : feature.Fields.get_Field(index).Type == esriFieldType.esriFieldTypeDate ? typeof(DateTime) : typeof(double);
            feature.set_Value(index, Convert.ChangeType(parts[1], type, CultureInfo.InvariantCulture));
        }
    }
}
