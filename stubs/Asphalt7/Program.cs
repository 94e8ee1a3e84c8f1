// STAND-IN for the game's PC runtime, Asphalt7.exe, which is another program that this installer
// only copies into the game folder. It lists the OBB files and native libraries (lib/**/*.so) it
// finds in its own folder, and exits.
using System;
using System.IO;

namespace Asphalt7Installer.Stubs
{
    internal static class Program
    {
        private static void Main()
        {
            string gameDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string obb in Directory.GetFiles(gameDir, "*.obb")) Console.WriteLine("OBB: " + Path.GetFileName(obb));
            string libDir = Path.Combine(gameDir, "lib");
            if (!Directory.Exists(libDir)) return;
            foreach (string lib in Directory.GetFiles(libDir, "*.so", SearchOption.AllDirectories))
            {
                Console.WriteLine("Native library: " + lib.Substring(gameDir.Length));
            }
        }
    }
}
