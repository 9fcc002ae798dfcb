using Docker.Core;
using System.IO;
using System.Text;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    [RoutePrefix("registryaccess")]
    public class RegistryAccessController : ApiController
    {
        private readonly ICmd _cmd;

        public RegistryAccessController(ICmd cmd)
        {
            _cmd = cmd;
        }

        /// <summary>
        /// Download the registry access policy
        /// </summary>
        /// <param name="request">Data for downloading</param>
        [Route("download"), HttpPost]
        public int Download([FromBody] RegistryAccessDownloadRequest request)
        {
            // Check that DockerAdmin path is valid
            string executablePath = Paths.DockerAdminExe;
            // Requires a drive-letter path such as C:\..., which rejects relative and UNC paths;
            // 99 is the code returned for an invalid path.
            if (!Path.IsPathRooted(executablePath) || executablePath.Length < 3 || executablePath[1] != ':')
            {
                // Invalid executable path
                return 99;
            }

            string stageArg = "--stage=false";
            if (request.Stage)
            {
                stageArg = "--stage=true";
            }

            string httpProxyArg = "";
            // A null proxy is not equal to an empty string, so it still adds the flag;
            // QuoteArgument then returns an empty quoted value.
            if (request.HTTPProxy != "")
            {
                httpProxyArg = "--http-proxy=" + QuoteArgument(request.HTTPProxy);
            }

            // Each user value is quoted separately so spaces or quotes in it cannot split into
            // extra arguments.
            return _cmd.Run(executablePath, "download-policy " + stageArg + " " + httpProxyArg + " " + QuoteArgument(request.AppVersion) + " " + QuoteArgument(request.UserID) + " " + QuoteArgument(request.MachineID) + " " + QuoteArgument(request.Token));
        }

        private static string QuoteArgument(string value)
        {
            // Null or empty values become an empty quoted argument, so the following ones keep
            // their positions on the command line.
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself; for example a\" becomes a\\\".
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                builder.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote; for
            // example a\ becomes "a\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }

    public class RegistryAccessDownloadRequest
    {
        public bool Stage { get; set; }
        public string HTTPProxy { get; set; }
        public string AppVersion { get; set; }
        public string UserID { get; set; }
        public string MachineID { get; set; }
        public string Token { get; set; }
    }
}
