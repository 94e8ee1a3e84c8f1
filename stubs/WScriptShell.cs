// STAND-IN for the Windows Script Host shell (COM ProgId "WScript.Shell"), which exists only on
// Windows. The installer's project compiles it in when not building on Windows, where VB's
// CreateObject makes this class by its ProgId. Save() writes no real .lnk: it writes the
// shortcut's target, arguments and working directory as plain text lines to the .lnk path.
using System.IO;
using System.Runtime.InteropServices;

namespace Asphalt7Installer
{
    [ProgId("WScript.Shell")]
    internal sealed class WScriptShell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }

        internal sealed class Shortcut
        {
            private readonly string path;

            public Shortcut(string path)
            {
                this.path = path;
            }

            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save()
            {
                File.WriteAllLines(path, new string[] { TargetPath, Arguments, WorkingDirectory });
            }
        }
    }
}
