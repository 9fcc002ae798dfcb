/*
 * Checks the service's own endpoints (ping, version, exit and start mode) through the in-memory
 * ServiceApi. The start-mode test puts a shell script named sc.exe first on PATH, so the command
 * the service runs is caught and its arguments written to a file the test reads back; PATH and the
 * script folder are restored and removed in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Docker.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Service.Tests
{
    public class ServiceTests
    {
        private readonly ServiceApi _api = new ServiceApi();

        [Fact]
        public void PingAnswersServerTimeInNanoseconds()
        {
            foreach (var path in new[] { "", "ping" })
            {
                var response = _api.Get(path);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var serverTime = JObject.Parse(response.Content.ReadAsStringAsync().Result)["serverTime"].Value<long>();
                // serverTime is in nanoseconds, so dividing by 1,000,000 gives milliseconds; the
                // server's time may be up to 60 s behind the test's clock, read after the answer,
                // and at most 1 s ahead.
                Assert.InRange(serverTime / 1000000 - DateTimeOffset.Now.ToUnixTimeMilliseconds(), -60000, 1000);
            }
        }

        [Fact]
        public void VersionAnswersTheServiceAssemblyVersion()
        {
            var response = _api.Get("version");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var expected = typeof(DockerService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            Assert.Equal(expected, JObject.Parse(response.Content.ReadAsStringAsync().Result)["version"].Value<string>());
        }

        [Fact]
        public void ExitAnswersAtOnce()
        {
            var watch = Stopwatch.StartNew();
            Assert.Equal(HttpStatusCode.OK, _api.Get("exit").StatusCode);
            Assert.True(watch.ElapsedMilliseconds < 4000);
        }

        [Fact]
        public void StartModeConfiguresTheServiceWithSc()
        {
            var folder = ServiceApi.CreateTempFolder();
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                var arguments = Path.Combine(folder, "arguments");
                // The script writes to a .tmp file and renames it, so the arguments file appears
                // only once complete and the poll never reads it half written.
                File.WriteAllText(Path.Combine(folder, "sc.exe"), $"#!/bin/sh\necho \"$*\" > {arguments}.tmp && mv {arguments}.tmp {arguments}\n");
                new Cmd().Run("chmod", $"+x {folder}/sc.exe");
                Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
                foreach (var (mode, expected) in new[] { ("auto", "start=auto"), ("Demand", "start=demand") })
                {
                    Assert.Equal(HttpStatusCode.OK, _api.Post("startmode/" + mode).StatusCode);
                    // Waits up to 100 × 50 ms = 5 s, since the script may finish after the
                    // endpoint answers.
                    for (var i = 0; i < 100 && !File.Exists(arguments); i++)
                    {
                        Thread.Sleep(50);
                    }
                    // Demand comes out as start=demand, so the mode is matched regardless of case
                    // and passed on lower-cased.
                    Assert.Equal("config com.docker.service " + expected, File.ReadAllText(arguments).Trim());
                    // Deleting the file lets the next mode's wait see only its own run.
                    File.Delete(arguments);
                }

                var refused = _api.Post("startmode/sometimes");
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                Assert.Contains("Unrecognized start mode sometimes", refused.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }
    }
}
