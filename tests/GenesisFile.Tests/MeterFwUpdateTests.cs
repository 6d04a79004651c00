/*
 * Drives a whole MeterFwUpdate firmware update against a SimulatedGenesisMeter with four apps. Two
 * are older than their images, one is known but not installed, and one is installed but has no
 * image. Load writes the three images to a folder, loads them, loads matching package text and
 * validates, so each test starts ready to compare. CompareAllMeterAndFileApps then sets each app's
 * status and its Update or Erase flag, and an update pushes the images to drive 1, writes the
 * upgrade control file and sets the trigger register. RefusingMeter variants fail chosen register
 * writes to test the failure and retry paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications.Const;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterFwUpdateTests
    {
        // 0x10 and 0x11 installed at older versions, 0x12 known but not installed, 0x13 installed with no image
        private static readonly Dictionary<byte, byte[]> Images = new Dictionary<byte, byte[]>
        {
            { 0x10, TestData.AppImage(0x10, 0x1111, 1, 5, 5000) },
            { 0x11, TestData.AppImage(0x11, 0x2222, 2, 1, 300) },
            { 0x12, TestData.AppImage(0x12, 0x3333, 1, 0, 700) },
        };

        /// <summary>
        /// Reassigned by Load whenever a test swaps in a refusing meter.
        /// </summary>
        private SimulatedGenesisMeter _meter;
        private MeterFwUpdate _update;
        /// <summary>
        /// Operation texts from OnProcessUpdate; the list is never cleared, so it keeps entries
        /// across Load calls.
        /// </summary>
        private readonly List<string> _operations = new List<string>();

        /// <summary>
        /// The order matters: the tests index apps 0 to 3 as 0x10 to 0x13.
        /// </summary>
        private static List<MeterApplications> Apps()
        {
            return new List<MeterApplications>
            {
                TestData.App(0x10, "SYSTEM", true, "1.00", 0x0100, 0x0A0A),
                TestData.App(0x11, "SENSUSRADIO", true, "2.00", 0x0200, 0x0B0B),
                TestData.App(0x12, "METROLOGYASST", false),
                TestData.App(0x13, "GHOST", true, "1.00", 0x0100, 0x0C0C),
            };
        }

        public MeterFwUpdateTests()
        {
            Load(new SimulatedGenesisMeter("PCB-0001", Apps()));
        }

        /// <summary>
        /// Builds the update for a meter and brings it to a validated state, asserting each step so
        /// that a setup failure stops the test at once.
        /// </summary>
        private void Load(SimulatedGenesisMeter meter)
        {
            _meter = meter;
            _update = new MeterFwUpdate(_meter);
            _update.OnProcessUpdate += (sender, e) => _operations.Add(e.Operation);
            var folder = TestData.NewFolder();
            foreach (var image in Images)
            {
                File.WriteAllBytes(Path.Combine(folder, $"app{image.Key:X2}.bin"), image.Value);
            }
            Assert.True(_update.LoadFileApps(folder));
            // Each app line matches its image's CRC and version, and the core revision range runs
            // from 1.0 to 9.0.
            Assert.True(_update.LoadPackageFileFromText(
                "Id 0x10, CRC 0x1111, version 1.05\nId 0x11, CRC 0x2222, version 2.01\nId 0x12, CRC 0x3333, version 1.00\n" +
                "Minimum supported core revision: Cordonel 1.0\nMaximum supported core revision: Cordonel 9.0\n"));
            Assert.True(_update.ValidateFileAppsWithPackageFile());
        }

        private void AssertUpdated()
        {
            foreach (var image in Images)
            {
                Assert.Equal(image.Value, _meter.Files[$@"1\upg{image.Key:X2}"]);
            }
            Assert.Equal("10:\r11:\r12:\r13*\r", Encoding.ASCII.GetString(_meter.Files[MeterFwUpdate.StrUpgradeCtrlFileName].ToArray()));
            Assert.Equal(new byte[] { 1 }, _meter.Registers[Register.System.TriggerFwUpgrade]);
            // The simulated meter then reports the package versions with Ok status, shows 0x13 as
            // uninstalled, and is itself logged off.
            Assert.Equal(new[] { "1.05", "2.01", "1.00" }, _meter.MeterAppListVersion.Take(3).Select(a => a.StrVersion));
            Assert.All(_meter.MeterAppListVersion.Take(3), a => Assert.Equal(MeterAppState.Ok, a.Status));
            Assert.False(_meter.MeterAppListVersion[3].IsInstalled);
            Assert.False(_meter.IsLoggedOn);
        }

        [Fact]
        public void CompareThenUpdatePushesTheImagesAndTriggers()
        {
            // The older installed apps compare as WrongVersion, and the uninstalled 0x12 as
            // NeedsPush with Update set. 0x13 has no image, so it compares as GhostApp with Erase
            // set.
            _update.CompareAllMeterAndFileApps();
            Assert.Equal(new[] { MeterAppState.WrongVersion, MeterAppState.WrongVersion, MeterAppState.NeedsPush, MeterAppState.GhostApp },
                _meter.MeterAppListVersion.Select(a => a.Status));
            Assert.True(_meter.MeterAppListVersion[2].Update);
            Assert.True(_meter.MeterAppListVersion[3].Erase);

            Assert.True(_update.UpdateMeterFw());

            AssertUpdated();
            // The download operation text continues after its state text, so only its start is
            // compared; the control file step's text is matched exactly.
            Assert.Contains(_operations, o => o.StartsWith(FwUpdateStateInfo.GetTextFromState(FwUpdateState.DownloadFileApps)));
            Assert.Contains(FwUpdateStateInfo.GetTextFromState(FwUpdateState.DownloadUpgradeControlFile), _operations);
        }

        [Fact]
        public void UpdateFailsWhenTheMeterRefusesTheTrigger()
        {
            // Every write to the trigger register is refused.
            Load(new RefusingMeter((register, n) => register == Register.System.TriggerFwUpgrade, Apps()));
            _update.CompareAllMeterAndFileApps();

            // The update fails, and the trigger register is never stored.
            Assert.False(_update.UpdateMeterFw());
            Assert.False(_meter.Registers.ContainsKey(Register.System.TriggerFwUpgrade));
        }

        [Fact]
        public void ManualStepsReachTheSameEnd()
        {
            _update.CompareAllMeterAndFileApps();

            // These three manual calls, in this order, take the place of UpdateMeterFw.
            Assert.True(_update.ManualDownloadAllFileApps());
            Assert.True(_update.PrepareTrigger());
            Assert.True(_update.ManualTriggerUpgrade());

            AssertUpdated();
        }

        [Fact]
        public void RemainingPartsAreDownloadedAfterAFailedDownload()
        {
            // the first write to FileWrite asks to write SYSTEM's first part
            Load(new RefusingMeter((register, n) => register == Register.Configexchange.FileWrite && n == 1, Apps()));
            _update.CompareAllMeterAndFileApps();
            // The refused first part makes the full download fail.
            Assert.False(_update.ManualDownloadAllFileApps());

            // A later call completes the parts that were left over, and SYSTEM's image arrives
            // whole.
            Assert.True(_update.ManualDownloadRemainingFileAppsParts());
            Assert.Equal(Images[0x10], _meter.Files[@"1\upg10"]);
        }

        [Fact]
        public void ASecondUpdateWritesItsOwnControlFile()
        {
            _update.CompareAllMeterAndFileApps();
            Assert.True(_update.UpdateMeterFw());
            // A second image set is built from the same images, with app 0x11 changed to CRC
            // 0x2323 and version 2.02, and is loaded from memory instead of a folder.
            var images = Images.ToDictionary(image => $"app{image.Key:X2}.bin", image => image.Value.ToList());
            images["app11.bin"] = TestData.AppImage(0x11, 0x2323, 2, 2, 300).ToList();
            Assert.True(_update.LoadFileApps(images));
            // After the first update the meter reports the package versions and no longer has
            // 0x13, so only 0x11 differs.
            _update.CompareAllMeterAndFileApps();

            Assert.True(_update.UpdateMeterFw());
            // The control file now holds only 0x11, so it is written afresh rather than appended.
            Assert.Equal("11:\r", Encoding.ASCII.GetString(_meter.Files[MeterFwUpdate.StrUpgradeCtrlFileName].ToArray()));
        }

        [Fact]
        public void NothingToUpdateFails()
        {
            // The first three apps are made installed with the file version and CRC, and the ghost
            // is dropped, so nothing needs pushing or erasing.
            foreach (var app in _meter.MeterAppListVersion.Take(3))
            {
                var fileApp = _update.FileApps.Single(f => f.AppId == app.AppId);
                app.IsInstalled = true;
                app.StrVersion = fileApp.StrVersion;
                app.Crc = fileApp.Crc;
            }
            _meter.MeterAppListVersion.RemoveAt(3);
            _update.CompareAllMeterAndFileApps();

            // With nothing to do, the update fails before any control file is written.
            Assert.False(_update.UpdateMeterFw());
            Assert.False(_meter.Files.ContainsKey(MeterFwUpdate.StrUpgradeCtrlFileName));
        }

        [Fact]
        public void CompareMarksCrcMismatchInvalidImagesAndWaitingUpgrades()
        {
            // No meter is needed to compare single apps.
            var update = new MeterFwUpdate(null);
            // The BAD> image makes the load return false, yet the compare below still finds that
            // image and marks it InvalidFw.
            Assert.False(update.LoadFileApps(new Dictionary<string, List<byte>>
            {
                { "a", TestData.AppImage(0x20, 0x1111, 1, 5).ToList() },
                { "b", TestData.AppImage(0x21, 0x2222, 1, 5, start: "BAD>").ToList() },
            }));
            // Same id and version as image 0x20, but a different CRC.
            var otherCrc = TestData.App(0x20, "A", true, "1.05", 0x0105, 0x9999);
            var invalidImage = TestData.App(0x21, "B", true, "1.00", 0x0100);
            var waiting = TestData.App(0x20, "A", true, "1.00", 0x0100);
            var waitingWithoutImage = TestData.App(0x22, "C", true, "1.00", 0x0100);
            // Both of these apps are already waiting for an upgrade.
            waiting.Status = waitingWithoutImage.Status = MeterAppState.FwUpgradeInitialized;

            foreach (var app in new[] { otherCrc, invalidImage, waiting, waitingWithoutImage })
            {
                update.CompareMeterAppWithFileApp(app);
            }

            // A CRC mismatch gives UnknownCrc with Update set, and an invalid image gives
            // InvalidFw without Update. A waiting app that has an image stays
            // FwUpgradeInitialized, while one without an image becomes Unavailable.
            Assert.Equal(new[] { MeterAppState.UnknownCrc, MeterAppState.InvalidFw, MeterAppState.FwUpgradeInitialized, MeterAppState.Unavailable },
                new[] { otherCrc.Status, invalidImage.Status, waiting.Status, waitingWithoutImage.Status });
            Assert.True(otherCrc.Update);
            Assert.False(invalidImage.Update);
        }

        [Fact]
        public void ResetAllComparesAgain()
        {
            _update.CompareAllMeterAndFileApps();
            Assert.True(_update.ManualDownloadAllFileApps());
            // Before the reset, a pushed app shows OkAfterPush.
            Assert.Equal(MeterAppState.OkAfterPush, _meter.MeterAppListVersion[0].Status);

            // ResetAll brings the statuses back to those of the first compare, leaves no failed
            // file apps, restores the Idle state text and logs the meter off.
            _update.ResetAll();

            Assert.Equal(new[] { MeterAppState.WrongVersion, MeterAppState.WrongVersion, MeterAppState.NeedsPush, MeterAppState.GhostApp },
                _meter.MeterAppListVersion.Select(a => a.Status));
            Assert.Empty(_update.GetFailedFileApps());
            Assert.Equal(FwUpdateStateInfo.GetTextFromState(FwUpdateState.Idle), _update.GetFwUpdateStateOperation());
            Assert.False(_meter.IsLoggedOn);
        }
    }
}
