// Stand-in for the firmware package service, a server these machines lack. It serves a folder on
// the loopback address that the caller gives: packages.json there (a JSON list of Files.Fw.Package,
// read anew for each request) answers the package list, and the files of subfolder <FileId> answer
// the download of that package's file parts. Point ServiceUrls.BaseAddress at it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Jaltelio.Common.CommonCore.Configuration;
using Logic.ProductionToProductMapper;
using Newtonsoft.Json;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs
{
    public class FwPackageService : IDisposable
    {
        public const string PackageListFileName = "packages.json";

        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();

        /// <param name="folder">The folder served.</param>
        /// <param name="baseAddress">A loopback address such as http://127.0.0.1:5080/.</param>
        public FwPackageService(string folder, string baseAddress)
        {
            _folder = folder;
            _listener.Prefixes.Add(baseAddress);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                using (var response = context.Response)
                {
                    var body = Answer(context.Request.Url);
                    response.StatusCode = body != null ? 200 : 404;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// The JSON answer to a request, or null for an unknown request or package.
        /// </summary>
        private string Answer(Uri url)
        {
            if (url.AbsolutePath == new Uri(ServiceUrls.ListAllCordonelFwPackagesUrl()).AbsolutePath)
            {
                return File.ReadAllText(Path.Combine(_folder, PackageListFileName));
            }
            if (url.AbsolutePath != new Uri(ServiceUrls.DownloadFileParts()).AbsolutePath) return null;

            var query = HttpUtility.ParseQueryString(url.Query);
            var packageFolder = Path.Combine(_folder, query["fileId"] ?? "");
            if (!int.TryParse(query["fileId"], out _) || !Directory.Exists(packageFolder)) return null;

            var readContent = query["readContent"] == "true";
            var parts = Directory.GetFiles(packageFolder).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new Files.Fw.FilePart
                {
                    FileName = Path.GetFileName(f),
                    FileContent = readContent ? File.ReadAllBytes(f) : null
                });
            return JsonConvert.SerializeObject(parts);
        }
    }
}
