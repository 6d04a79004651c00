/*
 * Exercises MeterFile's read, write, verify, erase, catalogue and size operations against a
 * SimulatedGenesisMeter, whose Files dictionary shows what landed on the meter. Each test starts
 * with the meter logged on. Writes go through the Write helper, which unlocks and erases the file
 * before writing. Later tests use a RefusingMeter that fails chosen register writes, and a
 * password file built by MeterPwdFile.
 */
using System.Collections.Generic;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterFileTests
    {
        private const string FileName = @"1\datafile";
        private readonly SimulatedGenesisMeter _meter = TestData.Meter();
        private readonly MeterFile _meterFile;

        public MeterFileTests()
        {
            _meterFile = new MeterFile(_meter);
            // Logging on here lets each file job pass unless a test logs out.
            _meter.ReLogin();
        }

        private bool Write(string fileName, byte[] data, int offset = 0)
        {
            // The && skips the write when the unlock fails, so a refused unlock returns false
            // without touching the file.
            return _meterFile.UnlockEraseWriteMeterFile(fileName) && _meterFile.WriteMeterFile(fileName, data, offset);
        }

        [Fact]
        public void WrittenFileReadsBackAndExtendsAtAnOffset()
        {
            var data = TestData.Table(200);
            var percents = new List<double>();
            // OverallProcessPercent should reach 100 during the write.
            _meterFile.OnProcessUpdate += (sender, e) => percents.Add(e.OverallProcessPercent);

            Assert.True(Write(FileName, data));
            Assert.Equal(100.0, percents.Max());
            Assert.True(_meterFile.ReadMeterFile(FileName, out var readBack));
            Assert.Equal(data, readBack);

            var extension = TestData.Table(80).Reverse().ToArray();
            // Writing 80 bytes at offset 180 into the 200-byte file overwrites its last 20 bytes
            // and grows it to 260.
            Assert.True(Write(FileName, extension, 180));
            Assert.True(_meterFile.ReadMeterFile(FileName, out readBack));
            Assert.Equal(data.Take(180).Concat(extension), readBack);
        }

        [Fact]
        public void VerifyComparesWithTheMeterFile()
        {
            var data = TestData.Table(120);
            Assert.True(Write(FileName, data));

            Assert.True(_meterFile.VerifyMeterFile(FileName, data));
            // Changing a single byte in the compared data is enough to fail the verify.
            data[77]++;
            Assert.False(_meterFile.VerifyMeterFile(FileName, data));
        }

        [Fact]
        public void ErasedFileCannotBeRead()
        {
            Assert.True(Write(FileName, TestData.Table(10)));
            Assert.True(_meterFile.UnlockEraseWriteMeterFile(FileName));

            Assert.True(_meterFile.EraseMeterFile(FileName));
            Assert.False(_meterFile.ReadMeterFile(FileName, out _));
        }

        [Fact]
        public void CatalogueListsTheDriveSorted()
        {
            // Reading the catalogue of an empty drive returns false.
            Assert.False(_meterFile.ReadMeterFileCatalog(out var files, @"1\"));
            // The names are written out of order, and one of them is on drive 0.
            foreach (var name in new[] { @"1\upgrade", @"1\mettbl", @"0\config", @"1\mettbl_b" })
            {
                Assert.True(Write(name, TestData.Table(8)));
            }

            Assert.True(_meterFile.ReadMeterFileCatalog(out files, @"1\"));
            // Only drive 1 is listed, in ordinal order whatever the write order was.
            Assert.Equal(new[] { @"1\mettbl", @"1\mettbl_b", @"1\upgrade" }, files);
        }

        [Fact]
        public void CreateEmptyFileHasTheAskedSize()
        {
            Assert.True(_meterFile.UnlockEraseWriteMeterFile(FileName));
            // An explicit size of 300 yields a 300-byte file; with no size given, the file is
            // empty.
            Assert.True(_meterFile.CreateEmptyMeterFile(FileName, 300));

            Assert.True(_meterFile.GetFileSize(FileName, out var size));
            Assert.Equal(300, size);

            Assert.True(_meterFile.UnlockEraseWriteMeterFile(FileName));
            Assert.True(_meterFile.CreateEmptyMeterFile(FileName));
            Assert.Empty(_meter.Files[FileName]);
        }

        [Fact]
        public void AFailedWriteStillClosesTheFile()
        {
            // the second write to FileWrite is the first data block
            var meter = new RefusingMeter((register, n) => register == Register.Configexchange.FileWrite && n == 2,
                new List<MeterApplications>());
            meter.ReLogin();
            var meterFile = new MeterFile(meter);
            Assert.True(meterFile.UnlockEraseWriteMeterFile(FileName));

            Assert.False(meterFile.WriteMeterFile(FileName, TestData.Table(200)));
            // The close is written exactly once even though the data write failed.
            Assert.Equal(1, meter.Written.Count(register => register == Register.Configexchange.FileClose));
        }

        [Fact]
        public void FileJobsAreRefusedUnlessUnlockedAndLoggedOn()
        {
            // Without an unlock the write fails and no file is created.
            Assert.False(_meterFile.WriteMeterFile(FileName, TestData.Table(10)));
            Assert.False(_meter.Files.ContainsKey(FileName));

            Assert.True(Write(FileName, TestData.Table(10)));
            // After logging out, reads and writes fail and the earlier content stays unchanged.
            _meter.Logout();
            Assert.False(_meterFile.ReadMeterFile(FileName, out _));
            Assert.False(_meterFile.UnlockEraseWriteMeterFile(FileName) && _meterFile.WriteMeterFile(FileName, TestData.Table(5)));
            Assert.Equal(TestData.Table(10), _meter.Files[FileName]);
        }

        [Fact]
        public void PasswordFileIsWrittenVerifiedAndErased()
        {
            // The same id, 42, goes both to the skeleton key and to the file build.
            var skeletonKey = MeterPwdFile.BuildSkeletonKey(42);
            var pwdFile = new MeterPwdFile(_meter);
            Assert.True(pwdFile.BuildPwdFile(MeterPwdFileTests.Passwords(skeletonKey), 42, skeletonKey));

            Assert.True(pwdFile.WriteAndVerifyMeterPwdFile());
            // After the write and verify, the meter holds exactly the hashed file bytes.
            Assert.Equal(pwdFile.HashedPasswordFile, _meter.Files[MeterPwdFile.StrPasswordFileName]);

            Assert.True(pwdFile.EraseMeterPwdFile());
            // Erasing removes the password file from the meter.
            Assert.False(_meter.Files.ContainsKey(MeterPwdFile.StrPasswordFileName));
        }
    }
}
