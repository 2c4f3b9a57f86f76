/*
 * LauncherSettings holds the options the bridge reads and saves. Each has a default that an
 * omitted JSON field keeps: Russian, auto-update on, empty path. StoredSettings pairs those
 * options with a Login and a ProtectedPassword string.
 */
namespace SybeMex.Launcher.Models
{
    public sealed class LauncherSettings
    {
        public string ClientPath { get; set; } = "";
        public string GameLanguage { get; set; } = "ru";
        public string InterfaceLanguage { get; set; } = "ru";
        public bool AutoUpdate { get; set; } = true;
        public bool MinimizeAfterLaunch { get; set; }
        public string LaunchArguments { get; set; } = "";
    }

    internal sealed class StoredSettings
    {
        public LauncherSettings Settings { get; set; } = new LauncherSettings();
        public string Login { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
    }
}
