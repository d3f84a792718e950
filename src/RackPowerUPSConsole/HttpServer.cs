/*
 * Runs an endless HTTP loop that answers "/" with index.html from the working directory and every
 * other path with a caller-supplied lookup. Requests are served one at a time on the calling
 * thread, and a lookup error becomes a 500 response.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace RackPowerUPSConsole
{
    // Serves index.html at / and every other path through getValue: byte[] as PNG, anything else as text.
    public class HttpServer
    {
        private readonly int _port;
        /// <summary>
        /// Receives the request's absolute path, without the query string.
        /// </summary>
        private readonly Func<string, object> _getValue;

        public HttpServer(int port, Func<string, object> getValue)
        {
            _port = port;
            _getValue = getValue;
        }

        public void Start()
        {
            HttpListener listener = new HttpListener();
            // The * wildcard accepts any host name on this port.
            listener.Prefixes.Add($"http://*:{_port}/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                byte[] body;
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    object value = path == "/" ? File.ReadAllBytes("index.html") : _getValue(path);
                    response.ContentType = path == "/" ? "text/html" : value is byte[] ? "image/png" : "text/plain; charset=utf-8";
                    // A byte[] is sent unchanged, other values as UTF-8 text, and null gives an
                    // empty body.
                    body = value as byte[] ?? Encoding.UTF8.GetBytes(value?.ToString() ?? "");
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    response.ContentType = "text/plain; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }
                // A client that disconnected makes the write throw, so the loop keeps serving.
                try
                {
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
                catch (HttpListenerException)
                {
                    // the client went away
                }
            }
        }
    }
}
