/*
 * Checks how MeterFwUpdate reads firmware image headers from a folder and parses package text.
 * That text holds app lines with id, CRC and version, plus lines giving the minimum and maximum
 * core revision. LoadedUpdate supplies two valid images and one whose start is ALL>. The tests
 * then compare the loaded images with package text and check the revision bounds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Xunit;

namespace GenesisFile.Tests
{
    public class FwPackageTextTests
    {
        /// <summary>
        /// Cordonel 3.10 and 4.02 parse to 310 and 402, the bounds that CheckCoreRevision applies.
        /// </summary>
        private const string CoreRevisions =
            "Minimum supported core revision: Cordonel 3.10\nMaximum supported core revision: Cordonel 4.02\n";

        private static MeterFwUpdate LoadedUpdate()
        {
            var folder = TestData.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "app1a.bin"), TestData.AppImage(0x1A, 0x1234, 1, 5));
            File.WriteAllBytes(Path.Combine(folder, "app18.bin"), TestData.AppImage(0x18, 0xBEEF, 3, 0x12));
            // This ALL> image is left out of FileApps, yet LoadFileApps still returns true.
            File.WriteAllBytes(Path.Combine(folder, "all_complete.bin"), TestData.AppImage(0x30, 1, 1, 1, start: "ALL>"));
            // No meter is needed just to read images.
            var update = new MeterFwUpdate(null);
            Assert.True(update.LoadFileApps(folder));
            return update;
        }

        [Fact]
        public void LoadFileAppsReadsTheImageHeaders()
        {
            var update = LoadedUpdate();

            Assert.Equal(2, update.FileApps.Count);
            var app = update.FileApps.Single(f => f.AppId == 0x1A);
            Assert.True(app.IsValid);
            Assert.Equal(0x1234, app.Crc);
            Assert.Equal("1.05", app.StrVersion);
            // Version 1.05 packs as 0x0105, and the meter file name is drive 1, then upg, then the
            // hex id.
            Assert.Equal(0x0105u, app.Version);
            Assert.Equal(@"1\upg1A", app.MeterFilename);
            Assert.Equal("03.12", update.FileApps.Single(f => f.AppId == 0x18).StrVersion);
        }

        [Fact]
        public void LoadFileAppsIsFalseForAnImageWithoutStartId()
        {
            var folder = TestData.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "good.bin"), TestData.AppImage(0x1A, 0x1234, 1, 5));
            File.WriteAllBytes(Path.Combine(folder, "bad.bin"), TestData.AppImage(0x1B, 0x1234, 1, 5, start: "BAD>"));

            // Unlike the ALL> image, a BAD> start makes the whole load return false.
            Assert.False(new MeterFwUpdate(null).LoadFileApps(folder));
        }

        [Fact]
        public void PackageTextValidatesTheLoadedImagesAndCoreRevisions()
        {
            var update = LoadedUpdate();
            // The second app line labels its CRC as CRC16 and still validates.
            Assert.True(update.LoadPackageFileFromText(
                "Id 0x1A, CRC 0x1234, version 1.05\nId 0x18, CRC16 0xBEEF, version 03.12\n" + CoreRevisions));

            Assert.True(update.ValidateFileAppsWithPackageFile());
            Assert.Equal(310, update.CoreRevisionMinimum);
            Assert.Equal(402, update.CoreRevisionMaximum);
            // Both bounds are inclusive: one below the minimum, one above the maximum, or no
            // revision at all fails.
            Assert.True(update.CheckCoreRevision(310));
            Assert.True(update.CheckCoreRevision(402));
            Assert.False(update.CheckCoreRevision(309));
            Assert.False(update.CheckCoreRevision(403));
            Assert.False(update.CheckCoreRevision(null));

            // A CRC one off from the image, 0xBEEE against 0xBEEF, fails validation.
            update.LoadPackageFileFromText("Id 0x1A, CRC 0x1234, version 1.05\nId 0x18, CRC 0xBEEE, version 03.12\n" + CoreRevisions);
            Assert.False(update.ValidateFileAppsWithPackageFile());
        }

        [Fact]
        public void GetPackageFileApplicationsParsesAppLinesAndSkipsAMalformedOne()
        {
            var apps = new List<FileApplications>();
            // The middle line's version x.05 is not numeric, so that line is skipped and the other
            // two keep their order.
            MeterFwUpdate.GetPackageFileApplications(
                "Id 0x1A, CRC 0x1234, version 1.05\nId 0x21, CRC 0x0001, version x.05\nId 0x18, CRC 0xBEEF, version 03.12\n", apps);

            Assert.Equal(new byte[] { 0x1A, 0x18 }, apps.Select(a => a.AppId));
            Assert.Equal(new[] { "1.05", "03.12" }, apps.Select(a => a.StrVersion));
            // 03.12 packs as 0x0312 and 1.05 as 0x0105, each part of the version read as a hex
            // byte.
            Assert.Equal(new uint[] { 0x0105, 0x0312 }, apps.Select(a => a.Version));
            Assert.Equal(new ushort[] { 0x1234, 0xBEEF }, apps.Select(a => a.Crc));
        }

        [Fact]
        public void GetCoreRevisionMaxReadsItsLine()
        {
            Assert.Equal(402, MeterFwUpdate.GetCoreRevisionMax(CoreRevisions));
            // Without the maximum revision line the result is null.
            Assert.Null(MeterFwUpdate.GetCoreRevisionMax("Id 0x1A, CRC 0x1234, version 1.05\n"));
        }
    }
}
