/*
 * Uses the Shell32 COM automation objects to tell whether a path is a shell link and to read the
 * path a link points to.
 */
namespace Jalvivik.CustomControls.WPF.Implementation.TD_FileExplorer {
    using System;
    using System.IO;

    internal static class ShortcutHelper {
        internal static bool IsShortcut(string path) {
            // Paths that don't exist return false before any COM object is created.
            if(!(File.Exists(path) || Directory.Exists(path)))
                return false;

            var directory = Path.GetDirectoryName(path);
            var filename = Path.GetFileName(path);
            // Any exception from the shell lookup counts as not a shortcut.
            try {
                var shell = new Shell32.Shell();
                var dir = shell.NameSpace(directory);
                var link = dir.ParseName(filename);
                if(link != null)
                    return link.IsLink;
            }
            catch { }
            return false;
        }

        internal static string ResolveShortcut(string path) {
            // Returns an empty string for anything that is not a link. The shell calls below are
            // outside a try, so their exceptions reach the caller.
            if(IsShortcut(path)) {
                var directory = Path.GetDirectoryName(path);
                var filename = Path.GetFileName(path);
                var shell = new Shell32.Shell();
                var dir = shell.NameSpace(directory);
                var link = dir.ParseName(filename);
                return ((Shell32.ShellLinkObject)(link.GetLink)).Path;
            }
            else
                return String.Empty;
        }
    }
}
