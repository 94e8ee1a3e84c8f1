using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.VisualBasic;

namespace Asphalt7Installer
{
    /// <summary>
    /// Lays out the PC game folder from the Android files; the form calls it on its worker thread.
    /// </summary>
    internal static class InstallerEngine
    {
        private const string GameFolderName = "Asphalt7";
        private const string RuntimeExeName = "Asphalt7.exe";

        /// <summary>
        /// Gives the final game folder for what the user typed or picked: the picked folder is a
        /// base that Asphalt7 is added to, unless it already is the game folder itself.
        /// </summary>
        public static string NormalizeInstallPath(string path)
        {
            string trimmed = path.Trim();
            if (trimmed.Length == 0) return "";
            // Both separators count, so a Windows path such as the default C:\Games\Asphalt7 keeps
            // its form under Mono too.
            string folder = trimmed.TrimEnd('\\', '/');
            string last = folder.Substring(folder.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            if (string.Equals(last, GameFolderName, StringComparison.OrdinalIgnoreCase)) return folder;
            return Path.Combine(trimmed, GameFolderName);
        }

        /// <summary>
        /// Extracts the APK into job.DestDir, copies both OBBs and the game's runtime beside it and
        /// makes the shortcuts. Returns the game folder; throws OperationCanceledException once
        /// cancel is set.
        /// </summary>
        public static string RunInstall(InstallJob job, ManualResetEventSlim cancel, Action<int, string> progress)
        {
            Directory.CreateDirectory(job.DestDir);
            using (ZipArchive apk = ZipFile.OpenRead(job.ApkPath))
            {
                // Progress is the share of all bytes to write, APK entries and both OBBs together,
                // on the form's 0..1000 scale.
                long total = new FileInfo(job.MainObbPath).Length + new FileInfo(job.PatchObbPath).Length;
                foreach (ZipArchiveEntry entry in apk.Entries) total += entry.Length;
                long done = 0;
                string status = "";
                Action<int> advance = delegate (int bytes)
                {
                    done += bytes;
                    progress(total > 0 ? (int)(done * 1000 / total) : 0, status);
                };

                foreach (ZipArchiveEntry entry in apk.Entries)
                {
                    string target = Path.Combine(job.DestDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A folder entry has no name of its own and nothing to copy.
                    if (entry.Name.Length == 0) continue;
                    status = "Extracting APK: " + entry.FullName;
                    advance(0);
                    using (Stream from = entry.Open())
                    using (Stream to = File.Create(target))
                    {
                        CopyChunks(from, to, cancel, advance);
                    }
                }

                status = "Copying Main OBB...";
                CopyFile(job.MainObbPath, job.DestDir, cancel, advance);
                status = "Copying Patch OBB...";
                CopyFile(job.PatchObbPath, job.DestDir, cancel, advance);

                // The runtime and the shortcuts are small and not counted, so the bar stays full.
                status = "Copying game runtime...";
                advance(0);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimeExeName), Path.Combine(job.DestDir, RuntimeExeName), true);

                status = "Creating shortcuts...";
                advance(0);
                // The Debug Logs shortcut runs the game through cmd so that what it prints is saved.
                CreateShortcut(Path.Combine(job.DestDir, "Asphalt7 - Debug Logs.lnk"), Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    "/c " + RuntimeExeName + " > asphalt7_debug.log 2>&1", job.DestDir);
                if (job.CreateDesktopShortcut)
                {
                    CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Asphalt7.lnk"),
                        Path.Combine(job.DestDir, RuntimeExeName), "", job.DestDir);
                }
            }
            return job.DestDir;
        }

        private static void CopyFile(string source, string destDir, ManualResetEventSlim cancel, Action<int> advance)
        {
            using (Stream from = File.OpenRead(source))
            using (Stream to = File.Create(Path.Combine(destDir, Path.GetFileName(source))))
            {
                CopyChunks(from, to, cancel, advance);
            }
        }

        private static void CopyChunks(Stream from, Stream to, ManualResetEventSlim cancel, Action<int> advance)
        {
            byte[] buffer = new byte[81920];
            while (true)
            {
                // Checked before every chunk, so a cancel stops even a large OBB within one chunk.
                if (cancel.IsSet) throw new OperationCanceledException();
                int read = from.Read(buffer, 0, buffer.Length);
                if (read == 0) return;
                to.Write(buffer, 0, read);
                advance(read);
            }
        }

        /// <summary>
        /// Makes a .lnk through the Windows Script Host shell, a COM object, which is why the form
        /// runs its worker thread as STA.
        /// </summary>
        private static void CreateShortcut(string linkPath, string targetPath, string arguments, string workingDirectory)
        {
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = targetPath;
            link.Arguments = arguments;
            link.WorkingDirectory = workingDirectory;
            link.Save();
        }
    }
}
