// Stand-in for the host's ESRI.ArcGIS.ADF.CATIDs namespace (ArcObjects is not available here): only the
// categories the add-in registers with. Each category keeps the registry keys registered with it
// (such as "HKEY_CLASSES_ROOT\CLSID\{guid}") in Keys, for the host to read.
using System.Collections.Generic;

namespace ESRI.ArcGIS.ADF.CATIDs
{
    public abstract class ComponentCategory<T>
    {
        public static readonly List<string> Keys = new List<string>();
        public static void Register(string regKey) { Keys.Add(regKey); }
        public static void Unregister(string regKey) { Keys.Remove(regKey); }
    }

    public sealed class MxCommands : ComponentCategory<MxCommands> { }
    public sealed class MxCommandBars : ComponentCategory<MxCommandBars> { }
    public sealed class GxCommandBars : ComponentCategory<GxCommandBars> { }
    public sealed class GMxCommandBars : ComponentCategory<GMxCommandBars> { }
    public sealed class GxObjectFactory : ComponentCategory<GxObjectFactory> { }
    public sealed class GxShortcutContextMenuCommands : ComponentCategory<GxShortcutContextMenuCommands> { }
    public sealed class NativeTypes : ComponentCategory<NativeTypes> { }
    public sealed class MxExtension : ComponentCategory<MxExtension> { }
    public sealed class GxExtension : ComponentCategory<GxExtension> { }
    public sealed class PlugInWorkspaceFactoryHelpers : ComponentCategory<PlugInWorkspaceFactoryHelpers> { }
    public sealed class MxDockableWindows : ComponentCategory<MxDockableWindows> { }
}
