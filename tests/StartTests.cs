/*
 * Runs the example host's start sequence and checks that the extension and both menus are
 * registered under their class keys, and that exactly one extension instance is attached to the
 * started application.
 */
using System.Linq;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;
using GISquirrelHost;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class StartTests
    {
        private static string Key<T>()
        {
            // Doubled braces are escapes, so the key ends with the type's GUID in single braces.
            return string.Format("HKEY_CLASSES_ROOT\\CLSID\\{{{0}}}", typeof(T).GUID);
        }

        /// <summary>
        /// The example host's start: the add-in's registration functions, then the ArcMap extensions.
        /// </summary>
        [Fact]
        public void RegistrationStartsTheExtensionAndRegistersTheMenus()
        {
            Program.Register();
            ApplicationClass app = Program.StartApplication();

            Assert.Contains(Key<GISquirrelExtension>(), MxExtension.Keys);
            Assert.Same(app, GISquirrelExtension.Application);
            Assert.Single(app.Extensions.OfType<GISquirrelExtension>());
            Assert.Contains(Key<EditingMenu>(), MxCommandBars.Keys);
            Assert.Contains(Key<HelpMenu>(), MxCommandBars.Keys);
        }
    }
}
