/*
 * Provides the fixtures for the tests: an HTTP server that serves byte arrays from memory, a
 * temporary folder, and a polling wait. Listen accepts requests in a loop and hands each one to
 * Answer on its own task. Answer logs the request, applies any byte range, lets OnRespond change
 * the headers, and holds a GET's second half on Gate. Dispose opens the gate before closing the
 * listener so no held answer stays blocked.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DraneRia.Tests
{
    /// <summary>
    /// In-process HTTP server on 127.0.0.1 at a free port: HEAD and GET of Files with
    /// Content-Length, Accept-Ranges: bytes and byte ranges, 404 for anything else.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        /// <summary>"METHOD /path Range" of every request, in order of arrival.</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>Runs on each answer before its body, to change headers.</summary>
        public Action<HttpListenerResponse> OnRespond { get; set; } = r => { };

        /// <summary>While reset, a GET sends the first half of its body and waits for it.</summary>
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);

        public string Url { get; }

        public TestServer()
        {
            // Binding to port 0 makes the system pick a free port; the probe is stopped again so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Listen runs on its own and is not awaited; the constructor returns once it reaches
            // its first await.
            Listen();
        }

        public Uri Add(string path, byte[] content)
        {
            Files[path] = content;
            return new Uri(Url + path);
        }

        public static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            // The generator is seeded with the length, so equal lengths give equal bytes and
            // different lengths give different content.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        private async void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    return;
                }
                // Each request is answered on its own task, so a GET held by Gate does not block
                // other requests.
                var answer = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // The request is logged before the lookup, so 404s appear in Requests too; a missing
            // Range header leaves a trailing space.
            Requests.Enqueue(request.HttpMethod + " " + request.Url.AbsolutePath + " " + request.Headers["Range"]);
            try
            {
                // Keys have no leading slash, for example "hls/seg1.ts".
                if (!Files.TryGetValue(request.Url.AbsolutePath.TrimStart('/'), out var content))
                {
                    response.StatusCode = 404;
                    return;
                }
                long from = 0;
                var range = request.Headers["Range"];
                if (range != null)
                {
                    // Only the "bytes=N-" form is read. For example "bytes=200000-" on 400000
                    // bytes gives from = 200000 and "bytes 200000-399999/400000".
                    from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length);
                }
                response.ContentType = "application/octet-stream";
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentLength64 = content.Length - from;
                // Runs after the default headers are set, so it can remove or replace them.
                OnRespond(response);
                // A HEAD gets headers only.
                if (request.HttpMethod == "GET")
                {
                    // For 400000 bytes from 0, half is 200000; the flush sends that half to the
                    // client before the gate wait.
                    var half = (int)(content.Length - from) / 2;
                    response.OutputStream.Write(content, (int)from, half);
                    response.OutputStream.Flush();
                    Gate.Wait();
                    response.OutputStream.Write(content, (int)from + half, content.Length - (int)from - half);
                }
            }
            catch (Exception) { }
            finally
            {
                // Closing the response sends it, which also delivers a 404 with an empty body.
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Releases any GET still held, so its task can finish before the listener closes.
            Gate.Set();
            _listener.Close();
        }
    }

    /// <summary>A temporary folder, deleted with its files.</summary>
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A fresh GUID name under the temp path keeps each test's folder apart.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DraneRia.Tests", Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string this[string name] => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// Names are sorted so tests can compare them as ordered arrays.
        /// </summary>
        public string[] FileNames => Directory.GetFiles(Path).Select(System.IO.Path.GetFileName).OrderBy(p => p).ToArray();

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    public static class Wait
    {
        /// <summary>Polls until the condition holds; fails after a generous bound.</summary>
        public static void Until(Func<bool> condition)
        {
            // Waits up to two minutes, checking every 20 ms.
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }
    }
}
