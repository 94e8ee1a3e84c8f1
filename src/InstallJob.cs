namespace Asphalt7Installer
{
    /// <summary>
    /// What the form hands to InstallerEngine.RunInstall: the chosen files and the game folder.
    /// </summary>
    internal sealed class InstallJob
    {
        public string ApkPath { get; set; }
        public string MainObbPath { get; set; }
        public string PatchObbPath { get; set; }
        public string DestDir { get; set; }
        public bool CreateDesktopShortcut { get; set; }
    }
}
