// Stand-in for the tester report server that TesterAutoUpload posts to (its fixed endpoint, or
// http://127.0.0.1:<port>/test-reports/ingest.php through ASCENT_REPORT_ENDPOINT): it takes the game's
// report JSON on this machine's loopback only, stores the body as received and answers with its SHA-256.
// Run: dotnet run --project stubs/ReportServer -- <port> <folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ReportServer
{
    /// <summary>
    /// A POST of the game's report (a JSON object with exactly the report's fields, schema 1, consent
    /// version 1 and a 32-hex session) is stored as folder/session.json and answered 200 with
    /// {"accepted":true,"sha256":hex of the received bytes}; any other body gets 400 {"accepted":false}.
    /// </summary>
    public sealed class IngestServer : IDisposable
    {
        public const string Route = "/test-reports/ingest.php";
        private const int MaxBytes = 16 * 1024;
        private static readonly string[] Fields =
        {
            "schema", "consentVersion", "session", "launchId", "buildId", "updatedUtc", "platform", "phase", "role", "cleanExit",
            "width", "height", "seed", "wave", "errorCount", "warningCount", "manualMarkers", "elapsedSeconds", "averageGameplayFps",
            "gameplayFrames", "framesOver50ms", "framesOver100ms", "issues",
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public IngestServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _ = AcceptLoop();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ReportServer <port> <folder>");
                return 2;
            }
            using (new IngestServer(port, args[1]))
            {
                Console.WriteLine("Report server listening on http://127.0.0.1:" + port + Route + ", storing into " + Path.GetFullPath(args[1]) + " (close stdin to stop).");
                while (Console.In.ReadLine() != null)
                {
                }
            }
            return 0;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 400;
            string answer = "{\"accepted\":false}";
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != Route)
            {
                status = 404;
            }
            else
            {
                byte[] body = Read(request.InputStream);
                string session = body != null && (request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ? Session(body) : null;
                if (session != null)
                {
                    string sha256 = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
                    File.WriteAllBytes(Path.Combine(folder, session + ".json"), body);
                    Console.WriteLine("Stored report " + session + " (" + body.Length + " bytes) sha256=" + sha256);
                    status = 200;
                    answer = "{\"accepted\":true,\"sha256\":\"" + sha256 + "\"}";
                }
                else
                {
                    Console.WriteLine("Refused a body that is not a tester report.");
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The whole body, or null when it is larger than the game ever sends.</summary>
        private static byte[] Read(Stream input)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int count;
            while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.Write(chunk, 0, count);
                if (buffer.Length > MaxBytes)
                {
                    return null;
                }
            }
            return buffer.ToArray();
        }

        /// <summary>The report's session when the body is the game's report JSON, else null.</summary>
        private static string Session(byte[] body)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(Fields.OrderBy(n => n, StringComparer.Ordinal))
                        || root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("consentVersion").GetInt32() != 1)
                    {
                        return null;
                    }
                    string session = root.GetProperty("session").GetString();
                    return Regex.IsMatch(session ?? "", "^[a-f0-9]{32}$") ? session : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
