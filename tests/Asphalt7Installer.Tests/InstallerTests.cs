using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Asphalt7Installer.Tests
{
    public sealed class InstallerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "a7test-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void NormalizeInstallPathAddsTheGameFolderOnlyWhereItIsMissing()
        {
            Assert.Equal("", InstallerEngine.NormalizeInstallPath("  "));
            Assert.Equal(@"C:\Games\Asphalt7", InstallerEngine.NormalizeInstallPath(@" C:\Games\Asphalt7 "));
            Assert.Equal(@"D:\x\ASPHALT7", InstallerEngine.NormalizeInstallPath(@"D:\x\ASPHALT7\"));
            Assert.Equal("/data/asphalt7", InstallerEngine.NormalizeInstallPath("/data/asphalt7/"));
            Assert.Equal("/data/games/Asphalt7", InstallerEngine.NormalizeInstallPath("/data/games/"));
            Assert.Equal("/data/Asphalt7/games/Asphalt7", InstallerEngine.NormalizeInstallPath("/data/Asphalt7/games"));
        }

        [Fact]
        public void RunInstallLaysOutTheGameFolderAndItsShortcuts()
        {
            InstallJob job = MakeJob();
            // A longer file from an earlier install must be replaced whole.
            string data = Path.Combine(job.DestDir, "assets", "data.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(data));
            File.WriteAllText(data, "left from an earlier, longer install");
            string desktop = Path.Combine(root, "Desktop");
            Directory.CreateDirectory(desktop);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            int lastPct = -1;

            string result = InstallerEngine.RunInstall(job, new ManualResetEventSlim(false), (pct, text) => lastPct = pct);

            Assert.Equal(job.DestDir, result);
            Assert.Equal(1000, lastPct);
            Assert.Equal("game data", File.ReadAllText(data));
            Assert.Equal("native", File.ReadAllText(Path.Combine(job.DestDir, "lib", "armeabi-v7a", "libgame.so")));
            Assert.Equal("main", File.ReadAllText(Path.Combine(job.DestDir, "main.1060.obb")));
            Assert.Equal("patch", File.ReadAllText(Path.Combine(job.DestDir, "patch.1110.obb")));
            Assert.True(File.Exists(Path.Combine(job.DestDir, "Asphalt7.exe")));
            Assert.Equal(new string[] { Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c Asphalt7.exe > asphalt7_debug.log 2>&1", job.DestDir },
                File.ReadAllLines(Path.Combine(job.DestDir, "Asphalt7 - Debug Logs.lnk")));
            Assert.False(File.Exists(Path.Combine(desktop, "Asphalt7.lnk")));

            job.CreateDesktopShortcut = true;
            InstallerEngine.RunInstall(job, new ManualResetEventSlim(false), (pct, text) => { });

            Assert.Equal(Path.Combine(job.DestDir, "Asphalt7.exe"), File.ReadAllLines(Path.Combine(desktop, "Asphalt7.lnk"))[0]);
        }

        [Fact]
        public void RunInstallStopsOnceCancelIsSet()
        {
            Assert.Throws<OperationCanceledException>(() => InstallerEngine.RunInstall(MakeJob(), new ManualResetEventSlim(true), (pct, text) => { }));
        }

        [Fact]
        public void RunInstallFailsOnAFileThatIsNotAnApk()
        {
            InstallJob job = MakeJob();
            File.WriteAllText(job.ApkPath, "not a zip archive");
            Assert.Throws<InvalidDataException>(() => InstallerEngine.RunInstall(job, new ManualResetEventSlim(false), (pct, text) => { }));
        }

        [Fact]
        public void AutoFillPrefersThePackageFolderAndKeepsAFilledBox()
        {
            string package = Path.Combine(root, "com.gameloft.android.ANMP.GloftA7HM");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "main.1060.obb"), "");
            File.WriteAllText(Path.Combine(root, "main.1.obb"), "");
            File.WriteAllText(Path.Combine(root, "patch.1110.obb"), "");
            using (InstallerForm form = new InstallerForm())
            {
                TextBox main = Field(form, "txtMainObb");
                TextBox patch = Field(form, "txtPatchObb");
                MethodInfo autoFill = typeof(InstallerForm).GetMethod("AutoFillObbNeighbors", BindingFlags.NonPublic | BindingFlags.Instance);
                patch.Text = "chosen.obb";

                autoFill.Invoke(form, new object[] { root });
                Assert.Equal(Path.Combine(package, "main.1060.obb"), main.Text);
                Assert.Equal("chosen.obb", patch.Text);

                patch.Text = "";
                autoFill.Invoke(form, new object[] { root });
                Assert.Equal(Path.Combine(root, "patch.1110.obb"), patch.Text);
            }
        }

        private static TextBox Field(InstallerForm form, string name)
        {
            return (TextBox)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// A small APK with a folder entry, a data file and a native library, and both OBBs.
        /// </summary>
        private InstallJob MakeJob()
        {
            InstallJob job = new InstallJob();
            job.ApkPath = Path.Combine(root, "game.apk");
            job.MainObbPath = Path.Combine(root, "main.1060.obb");
            job.PatchObbPath = Path.Combine(root, "patch.1110.obb");
            job.DestDir = Path.Combine(root, "Asphalt7");
            using (ZipArchive apk = ZipFile.Open(job.ApkPath, ZipArchiveMode.Create))
            {
                apk.CreateEntry("assets/");
                string[][] entries = new string[][] { new string[] { "assets/data.txt", "game data" }, new string[] { "lib/armeabi-v7a/libgame.so", "native" } };
                foreach (string[] entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(apk.CreateEntry(entry[0]).Open())) writer.Write(entry[1]);
                }
            }
            File.WriteAllText(job.MainObbPath, "main");
            File.WriteAllText(job.PatchObbPath, "patch");
            return job;
        }
    }
}
