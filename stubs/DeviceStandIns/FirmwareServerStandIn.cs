// Stand-in for the firmware server on 127.0.0.1: answers each GET with the file of the same
// relative path under a folder the caller fills (version lists and firmware files), 404 for a
// missing file.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DeviceStandIns
{
    public class FirmwareServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public FirmwareServerStandIn(string rootFolder, int httpPort)
        {
            RootFolder = rootFolder;
            Url = $"http://127.0.0.1:{httpPort}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Serve();
        }

        public string RootFolder { get; }

        public string Url { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                string path = Path.Combine(RootFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(path))
                {
                    byte[] content = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
