/*
 * Drives host-level endpoints of the service through the in-memory ServiceApi and calls Cmd
 * directly. xUnit builds a new instance for each test, so each test gets its own ServiceApi and no
 * injector state carries over between tests. The hosts test changes the process's current
 * directory and restores it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Docker.Core;
using Docker.Service.CloudSettings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Service.Tests
{
    public class HostTests
    {
        private readonly ServiceApi _api = new ServiceApi();

        [Fact]
        public void WindowsFeaturesCheckReportsTheMissingFeatures()
        {
            // The body is a bare JSON array of names, and the test expects neither feature to be
            // found here, so both come back under missing in the order sent.
            var response = _api.Post("windowsfeatures/check", new[] { "Containers", "HyperV" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.Empty(result["enabled"]);
            Assert.Equal(new[] { "Containers", "HyperV" }, result["missing"].Values<string>());
        }

        [Fact]
        public void RegistryAccessDownloadRefusesAnAdminToolWithoutDrivePath()
        {
            var request = new { stage = true, httpProxy = "", appVersion = "1.0", userID = "user", machineID = "machine", token = "token" };
            var response = _api.Post("registryaccess/download", request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The refusal shows in the body, not the status: the answer is 200 with the text 99.
            Assert.Equal("99", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void CloudSettingsSaveRefusesAnAdminToolWithoutDrivePath()
        {
            var cloudSettings = _api.Injector.Get<ICloudSettings>();
            // Save is called on the injector's instance directly rather than over HTTP, so the
            // ArgumentException reaches the test unwrapped.
            Assert.Equal("The path must be an absolute path.", Assert.Throws<ArgumentException>(() => cloudSettings.Save(false)).Message);
        }

        [Fact]
        public void CmdAnswersTheRunAndKillsItPastTheTimeout()
        {
            var run = new Cmd().Run("sh", "-c \"echo out; exit 3\"", 5000);
            Assert.Equal((3, "out"), (run.ExitCode, run.Output.Trim()));
            // A 100 ms limit against a 10 s sleep makes Run throw TimeoutException instead of
            // waiting for the process.
            Assert.Throws<TimeoutException>(() => new Cmd().Run("sleep", "10", 100));
        }

        [Fact]
        public void RefreshHostsReplacesItsOwnBlock()
        {
            var current = Directory.GetCurrentDirectory();
            var folder = ServiceApi.CreateTempFolder();
            try
            {
                Directory.SetCurrentDirectory(folder);
                // The hosts file is made under drivers/etc relative to the temporary current
                // directory, and the test expects the endpoint to edit this copy.
                var hosts = Path.Combine(Directory.CreateDirectory(Path.Combine("drivers", "etc")).FullName, "hosts");
                File.WriteAllLines(hosts, new[] { "127.0.0.1 localhost", "# last line" });
                var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());

                Assert.Equal(HttpStatusCode.NoContent, _api.Post("dns/refresh-hosts").StatusCode);
                File.AppendAllLines(hosts, new[] { "# after the block" });
                Assert.Equal(HttpStatusCode.NoContent, _api.Post("dns/refresh-hosts").StatusCode);

                var lines = File.ReadAllLines(hosts);
                // Seven lines are the 2 original lines, a 4-line block and the appended line, so
                // the second refresh replaced its block in place instead of adding another, and
                // the line written after the block stays last.
                Assert.Equal(7, lines.Length);
                Assert.Equal(("127.0.0.1 localhost", "# last line", "# after the block"), (lines[0], lines[1], lines[6]));
                var ip = lines[3].Split(' ')[0];
                Assert.Contains(ip, addresses);
                Assert.Equal(new[] { ip + " host.docker.internal", ip + " gateway.docker.internal" }, lines.Skip(3).Take(2));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
                Directory.Delete(folder, true);
            }
        }
    }
}
