/*
 * Runs a FwPackageService on a free loopback port over a temporary folder, then checks the static
 * MeterFwUpdate package lookups against it and against a local release tree. The constructor
 * writes a package list with ids 7 and 8, and only id 7 gets a folder of files. Each test gets a
 * fresh folder and service, and Dispose stops the service. The lookups take no address of their
 * own, and ServiceUrls.BaseAddress is set to the same address the service is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;
using Logic.ProductionToProductMapper;
using Xunit;

namespace GenesisFile.Tests
{
    public class FwPackageServiceTests : IDisposable
    {
        private readonly string _folder = TestData.NewFolder();
        private readonly FwPackageService _service;

        public FwPackageServiceTests()
        {
            // Id 7 is a production package at version 2.1 and id 8 a non-production one at 2.2, so
            // the searches can be tried both ways against these two entries.
            File.WriteAllText(Path.Combine(_folder, FwPackageService.PackageListFileName),
                "[{\"FileId\":7,\"Version\":\"2.1\",\"IsForProduction\":true},{\"FileId\":8,\"Version\":\"2.2\",\"IsForProduction\":false}]");
            Directory.CreateDirectory(Path.Combine(_folder, "7"));
            File.WriteAllBytes(Path.Combine(_folder, "7", "app10.bin"), TestData.AppImage(0x10, 0x1111, 1, 5));
            File.WriteAllText(Path.Combine(_folder, "7", "product.txt"), "Id 0x10, CRC 0x1111, version 1.05\n");
            ServiceUrls.BaseAddress = $"http://127.0.0.1:{FreePort()}/";
            _service = new FwPackageService(_folder, ServiceUrls.BaseAddress);
            _service.Start();
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back from LocalEndpoint; the
            // listener is stopped at once so the service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SearchFindsTheIdOfAListedVersion()
        {
            // A version listed for production gives its id and an empty error message.
            Assert.True(MeterFwUpdate.SearchProdFwInDb("2.1", out var id, out var errorMsg));
            Assert.Equal(7, id);
            Assert.Equal("", errorMsg);

            // 2.2 is listed but not for production, so the default search fails with a null id and
            // a message, while the non-production search finds id 8.
            Assert.False(MeterFwUpdate.SearchProdFwInDb("2.2", out id, out errorMsg));
            Assert.Null(id);
            Assert.NotEmpty(errorMsg);
            Assert.True(MeterFwUpdate.SearchProdFwInDb("2.2", out id, out _, isForProduction: false));
            Assert.Equal(8, id);

            // A version missing from the list fails even in the non-production search.
            Assert.False(MeterFwUpdate.SearchProdFwInDb("3.0", out _, out errorMsg, isForProduction: false));
            Assert.NotEmpty(errorMsg);
        }

        [Fact]
        public void DownloadGivesThePackageFiles()
        {
            var parts = new List<Files.Fw.FilePart>();

            // Id 7 is listed and has a folder, so every file in that folder should come back as a
            // part.
            Assert.True(MeterFwUpdate.GetFwPackageFromDb(7, parts, out _));

            // Parts are expected in ordinal file name order, each holding the exact bytes on disk.
            var files = Directory.GetFiles(Path.Combine(_folder, "7")).OrderBy(f => f, StringComparer.Ordinal).ToList();
            Assert.Equal(files.Select(Path.GetFileName), parts.Select(p => p.FileName));
            Assert.Equal(files.Select(File.ReadAllBytes), parts.Select(p => p.FileContent));
            // Id 9 is neither listed nor given a folder, so the download fails.
            Assert.False(MeterFwUpdate.GetFwPackageFromDb(9, new List<Files.Fw.FilePart>(), out _));
        }

        [Fact]
        public void DownloadWithoutAServiceFails()
        {
            // With the service stopped nothing answers the download, which must then return false
            // with a message instead of throwing.
            _service.Dispose();

            Assert.False(MeterFwUpdate.GetFwPackageFromDb(7, new List<Files.Fw.FilePart>(), out var errorMsg));
            Assert.NotEmpty(errorMsg);
        }

        [Fact]
        public void LocalPackageIsLoadedFromItsReleaseFolder()
        {
            // the root's own name holds "22": only the names of its folders count
            var root = Path.Combine(TestData.NewFolder(), "fw22");
            // Version 2.1 selects release_21, while release_30 holds a product file of its own
            // that must not be picked.
            var release = Path.Combine(root, "release_21");
            Directory.CreateDirectory(release);
            Directory.CreateDirectory(Path.Combine(root, "release_30"));
            File.WriteAllText(Path.Combine(root, "release_30", "product_3.0.txt"), "");
            File.WriteAllBytes(Path.Combine(release, "app10.bin"), TestData.AppImage(0x10, 0x1111, 1, 5));
            File.WriteAllText(Path.Combine(release, "product_2.1.txt"), "Id 0x10, CRC 0x1111, version 1.05\n");
            // package.json lies in the release folder but is not among the expected parts.
            File.WriteAllText(Path.Combine(release, "package.json"), "{}");
            var parts = new List<Files.Fw.FilePart>();

            // The parts are the two files of release_21, and LoadPackageFile returns the text of
            // its product_2.1.txt.
            Assert.True(MeterFwUpdate.LoadFwUpdatePackage(root, "2.1", parts));
            Assert.Equal(new[] { "app10.bin", "product_2.1.txt" }, parts.Select(p => p.FileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(File.ReadAllBytes(Path.Combine(release, "app10.bin")), parts.Single(p => p.FileName == "app10.bin").FileContent);
            Assert.True(MeterFwUpdate.LoadPackageFile(root, "2.1", out var text));
            Assert.Equal("Id 0x10, CRC 0x1111, version 1.05\n", text);

            // No release_22 folder exists, so both loads fail for 2.2 even though the root's name
            // contains 22.
            Assert.False(MeterFwUpdate.LoadFwUpdatePackage(root, "2.2", new List<Files.Fw.FilePart>()));
            Assert.False(MeterFwUpdate.LoadPackageFile(root, "2.2", out _));
        }
    }
}
