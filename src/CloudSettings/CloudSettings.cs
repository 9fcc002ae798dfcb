/*
 * Saves cloud settings by running the admin executable with a save-cloud-settings command through
 * the injected command runner, adding a stage flag when asked. The path must have a drive-letter
 * form, and a nonzero exit code becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Docker.Core;
using Docker.Core.Di;
using Docker.Core.Logging;

namespace Docker.Service.CloudSettings
{
    [ImplementedBy(typeof(CloudSettings))]
    public interface ICloudSettings
    {
        void Save(bool stage);
    }

    public class CloudSettings : ICloudSettings
    {
        private readonly ICmd _cmd;
        private readonly Logger _logger = new Logger(typeof(CloudSettings));

        public CloudSettings(ICmd cmd)
        {
            _cmd = cmd;
        }

        public void Save(bool stage)
        {
            string exePath = Paths.DockerAdminExe;
            // Requires a drive-letter path such as C:\dir\app.exe, so rooted forms like
            // \dir\app.exe or \\host\share\app.exe are rejected.
            if (!Path.IsPathRooted(exePath) || exePath.Length < 3 || exePath[1] != ':')
            {
                throw new ArgumentException("The path must be an absolute path.");
            }

            var args = new List<string>();
            if (stage)
            {
                args.Add("--stage");
            }

            // When stage is false, the argument string is "save-cloud-settings " with a trailing
            // space.
            var processInfo = _cmd.Run(exePath, "save-cloud-settings " + string.Join(" ", args), 10000);
            if (processInfo.ExitCode != 0)
            {
                // The process result is formatted into the message through its ToString.
                throw new Exception(string.Format("Failed to save cloud settings: {0}", processInfo));
            }
        }
    }
}
