// Stand-in for the HttpOverStream package, which no registry serves here: HTTP/1.1 served over a
// named pipe, each request handed to the OWIN application with the pipe client as its user.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace HttpOverStream
{
    /// <summary>
    /// Accepts connections, each with the user at its other end, until the token is cancelled.
    /// </summary>
    public interface IListen
    {
        void Start(Action<Stream, IPrincipal> onConnection, CancellationToken cancellationToken);
    }
}

namespace HttpOverStream.NamedPipe
{
    public class NamedPipeListener : IListen
    {
        private readonly string _pipeName;
        private readonly Action<string> _log;
        private readonly PipeSecurity _pipeSecurity;

        public NamedPipeListener(string pipeName, Action<string> log, PipeSecurity pipeSecurity)
        {
            _pipeName = pipeName;
            _log = log;
            _pipeSecurity = pipeSecurity;
        }

        public void Start(Action<Stream, IPrincipal> onConnection, CancellationToken cancellationToken)
        {
            // The first instance is made here, so that a pipe that cannot be made fails the start.
            var pipe = CreatePipe();
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using (cancellationToken.Register(pipe.Dispose))
                        {
                            await pipe.WaitForConnectionAsync(cancellationToken);
                        }
                        onConnection(pipe, new WindowsPrincipal(new WindowsIdentity(pipe.GetImpersonationUserName())));
                    }
                    catch (Exception e)
                    {
                        pipe.Dispose();
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            _log?.Invoke($"Listening on {_pipeName} failed: {e}");
                        }
                        return;
                    }
                    pipe = CreatePipe();
                }
            });
        }

        private NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, _pipeSecurity);
        }
    }
}

namespace HttpOverStream.Server.Owin
{
    public class CustomListenerHost : IDisposable
    {
        private readonly HttpMessageInvoker _application;
        private readonly CancellationTokenSource _stopped = new CancellationTokenSource();

        private CustomListenerHost(HttpMessageHandler application)
        {
            _application = new HttpMessageInvoker(application);
        }

        /// <summary>
        /// Runs the startup action, then serves each connection of the listener until disposed.
        /// </summary>
        public static IDisposable Start(Action<IAppBuilder> startup, IListen listener)
        {
            var app = new AppBuilder();
            startup(app);
            var host = new CustomListenerHost(app.Application);
            listener.Start((stream, user) => Task.Run(() => host.ServeAsync(stream, user)), host._stopped.Token);
            return host;
        }

        public void Dispose()
        {
            _stopped.Cancel();
        }

        private async Task ServeAsync(Stream stream, IPrincipal user)
        {
            var connection = new Connection(stream);
            using (stream)
            using (_stopped.Token.Register(stream.Dispose))
            using (var callCancelled = CancellationTokenSource.CreateLinkedTokenSource(_stopped.Token))
            {
                try
                {
                    HttpRequestMessage request;
                    while ((request = await connection.ReadRequestAsync()) != null)
                    {
                        request.SetOwinContext(new OwinContext { Request = { User = user, CallCancelled = callCancelled.Token } });
                        // The next byte is read while the request runs: the end of the stream
                        // means the client is gone.
                        _ = connection.ReadAhead().ContinueWith(next => { if (next.IsFaulted || next.Result < 0) callCancelled.Cancel(); });
                        using (request)
                        using (var response = await _application.SendAsync(request, callCancelled.Token))
                        {
                            await connection.WriteResponseAsync(response);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is OperationCanceledException)
                {
                    // The connection or the host ended.
                }
                callCancelled.Cancel();
            }
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Application { get; private set; }

            public IAppBuilder Use(object middleware)
            {
                Application = (HttpMessageHandler)middleware;
                return this;
            }
        }

        /// <summary>
        /// Reads HTTP/1.1 requests (request line, headers, Content-Length body) off the stream
        /// and writes the responses back.
        /// </summary>
        private class Connection
        {
            private readonly Stream _stream;
            private readonly byte[] _byte = new byte[1];
            private Task<int> _next;

            public Connection(Stream stream)
            {
                _stream = stream;
            }

            public Task<int> ReadAhead()
            {
                return _next = ReadFromStreamAsync();
            }

            /// <returns>null at the end of the stream</returns>
            public async Task<HttpRequestMessage> ReadRequestAsync()
            {
                var requestLine = await ReadLineAsync();
                if (string.IsNullOrEmpty(requestLine))
                {
                    return null;
                }

                var parts = requestLine.Split(' ');
                var request = new HttpRequestMessage(new HttpMethod(parts[0]), new Uri(new Uri("http://localhost"), parts[1]));
                var headers = new List<KeyValuePair<string, string>>();
                var contentLength = 0;
                string line;
                while (!string.IsNullOrEmpty(line = await ReadLineAsync()))
                {
                    var colon = line.IndexOf(':');
                    var header = new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        contentLength = int.Parse(header.Value);
                    }
                    headers.Add(header);
                }

                var body = new byte[contentLength];
                for (var i = 0; i < contentLength; i++)
                {
                    body[i] = (byte)await ReadByteOrThrowAsync();
                }
                request.Content = new ByteArrayContent(body);
                foreach (var header in headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                return request;
            }

            public async Task WriteResponseAsync(HttpResponseMessage response)
            {
                var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                var head = new StringBuilder($"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n");
                foreach (var header in response.Headers)
                {
                    head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
                }
                foreach (var header in response.Content?.Headers ?? new StringContent("").Headers)
                {
                    if (header.Key != "Content-Length")
                    {
                        head.Append($"{header.Key}: {string.Join(", ", header.Value)}\r\n");
                    }
                }
                head.Append($"Content-Length: {body.Length}\r\n\r\n");
                var headBytes = Encoding.ASCII.GetBytes(head.ToString());
                await _stream.WriteAsync(headBytes, 0, headBytes.Length);
                await _stream.WriteAsync(body, 0, body.Length);
                await _stream.FlushAsync();
            }

            private async Task<string> ReadLineAsync()
            {
                var line = new StringBuilder();
                int c;
                while ((c = await ReadByteAsync()) >= 0 && c != '\n')
                {
                    line.Append((char)c);
                }
                return c < 0 && line.Length == 0 ? null : line.ToString().TrimEnd('\r');
            }

            private async Task<int> ReadByteOrThrowAsync()
            {
                var c = await ReadByteAsync();
                return c >= 0 ? c : throw new IOException("The connection ended inside a request");
            }

            private Task<int> ReadByteAsync()
            {
                var next = _next ?? ReadFromStreamAsync();
                _next = null;
                return next;
            }

            private async Task<int> ReadFromStreamAsync()
            {
                return await _stream.ReadAsync(_byte, 0, 1) == 1 ? _byte[0] : -1;
            }
        }
    }
}
