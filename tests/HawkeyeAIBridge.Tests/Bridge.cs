/*
 * Test helpers that run the built bridge as a child process, the same way an MCP client would, and
 * stand in for the Hawkeye server. Start passes the URL to the child through HAWKEYE_URL. Call
 * joins a tool's text output into one string. FakeHawkeye takes a free port from FreeLoopbackUrl,
 * serves fixed JSON there, and records every search query so tests can check what the bridge sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace HawkeyeAIBridge.Tests
{
    // Starts the built server as an MCP client would and calls its tools.
    public static class Bridge
    {
        public static Task<McpClient> Start(string hawkeyeUrl)
        {
            // The dll is loaded from the test output folder, so the server build must be copied
            // there.
            return McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = "dotnet",
                Arguments = new[] { Path.Combine(AppContext.BaseDirectory, "HawkeyeAIBridge.dll") },
                EnvironmentVariables = new Dictionary<string, string?> { ["HAWKEYE_URL"] = hawkeyeUrl }
            }));
        }

        public static async Task<string> Call(this McpClient client, string tool, Dictionary<string, object?>? arguments = null)
        {
            var result = await client.CallToolAsync(tool, arguments);
            // Only text blocks are kept, and they are joined with no separator.
            return string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        }

        public static string FreeLoopbackUrl()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped at once so that
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }
    }

    // Answers GET groups and GET search with fixed JSON on a loopback port, and keeps the
    // query string of every search it was asked.
    public sealed class FakeHawkeye : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Property initializers run before the constructor body, so Url is already set when it is
        /// added as a prefix.
        /// </summary>
        public string Url { get; } = Bridge.FreeLoopbackUrl();
        public List<NameValueCollection> Searches { get; } = new();

        public FakeHawkeye(string groupsJson, string searchJson = "{}")
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // Requests are answered one at a time. Any path other than /search gets the groups
                // JSON.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var isSearch = context.Request.Url!.AbsolutePath == "/search";
                    // The lock is needed because this loop runs on a thread-pool thread while the
                    // test reads Searches.
                    if (isSearch) lock (Searches) Searches.Add(context.Request.QueryString);
                    var body = Encoding.UTF8.GetBytes(isSearch ? searchJson : groupsJson);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
