/*
 * Keeps one process-wide set of temporary file paths to delete, so a path added twice in different
 * letter case is stored once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Hidden from COM, and its set is a public static field that every caller shares and can
    /// change.
    /// </summary>
    [ComVisible(false)]
    static class TempFiles
    {
        // Temporary files to be deleted
        public static HashSet<String> FilesToDelete = new HashSet<String>(StringComparer.CurrentCultureIgnoreCase);
    }
}
