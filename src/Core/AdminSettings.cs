using System.IO;
using Newtonsoft.Json;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// Settings an administrator locked for the user, from admin-settings.json in the user's
    /// roaming application data.
    /// </summary>
    public class AdminSettings
    {
        public WindowsContainersSettings WindowsContainers { get; set; }
        public ProxySettings Proxy { get; set; }

        public class WindowsContainersSettings
        {
            public LockedValue DockerDaemonOptions { get; set; }
        }

        public class LockedValue
        {
            public bool Locked { get; set; }
            public string Value { get; set; }
        }

        public class ProxySettings
        {
            public bool Locked { get; set; }
            public int WindowsDockerdPort { get; set; }
        }

        /// <returns>null when the profile holds no admin settings</returns>
        public static AdminSettings ReadAdminSettings(string profilePath)
        {
            var path = Path.Combine(profilePath, "AppData", "Roaming", "Docker", "admin-settings.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<AdminSettings>(File.ReadAllText(path)) : null;
        }
    }
}
