using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Xunit;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// Helpers of the tests against the device stand-ins (also compiled into the Windows tests).
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// A DFU package with one application image, and a soft device image before it when one
        /// is given; each init packet ends with its image's CRC-16.
        /// </summary>
        internal static string CreateDfuPackage(string zipPath, byte[] image, byte[] softdevice = null)
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                Write(zip, "manifest.json", Encoding.UTF8.GetBytes("{\"manifest\":{" + (softdevice == null ? "" :
                    "\"softdevice\":{\"bin_file\":\"sd.bin\",\"dat_file\":\"sd.dat\"},") +
                    "\"application\":{\"bin_file\":\"app.bin\",\"dat_file\":\"app.dat\"}}}"));
                Write(zip, "app.bin", image);
                Write(zip, "app.dat", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(ChecksumCreator.ComputeCrc16Checksum(image)).ToArray());
                if (softdevice != null)
                {
                    Write(zip, "sd.bin", softdevice);
                    Write(zip, "sd.dat", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(ChecksumCreator.ComputeCrc16Checksum(softdevice)).ToArray());
                }
            }
            return zipPath;
        }

        private static void Write(ZipArchive zip, string name, byte[] content)
        {
            using (var stream = zip.CreateEntry(name).Open())
            {
                stream.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// HTTP, discovery and bootloader ports, free on 127.0.0.1.
        /// </summary>
        internal static int[] FreePorts()
        {
            var listeners = Enumerable.Range(0, 3).Select(x => new TcpListener(IPAddress.Loopback, 0)).ToList();
            listeners.ForEach(x => x.Start());
            var ports = listeners.Select(x => ((IPEndPoint)x.LocalEndpoint).Port).ToArray();
            listeners.ForEach(x => x.Stop());
            return ports;
        }

        internal static async Task<T> Within<T>(Task<T> task, int milliseconds = 30000)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(milliseconds)) == task, "no answer in time");
            return await task;
        }
    }
}
