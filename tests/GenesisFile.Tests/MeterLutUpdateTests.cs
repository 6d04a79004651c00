using System.IO;
using System.Linq;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterLutUpdateTests
    {
        [Fact]
        public void LoadLutFileChecksCrcAndLength()
        {
            var folder = TestData.NewFolder();
            var valid = Path.Combine(folder, "valid.lut");
            File.WriteAllBytes(valid, TestData.LutFile(TestData.Table(300)).ToArray());
            var update = new MeterLutUpdate(null);

            Assert.True(update.LoadLutFile(valid));
            Assert.Equal(304, update.LutFile.SizeLutFile);
            Assert.False(update.LoadLutFile(Path.Combine(folder, "missing.lut")));
        }

        [Fact]
        public void LoadLutFromStreamRefusesAWrongCrcOrLength()
        {
            var update = new MeterLutUpdate(null);
            // "123456789" has the CRC 0x6F91
            Assert.True(update.LoadLutFromStream("check", TestData.LutFile(Encoding.ASCII.GetBytes("123456789"), statedCrc: 0x6F91)));

            Assert.False(update.LoadLutFromStream("crc", TestData.LutFile(TestData.Table(100), statedCrc: 0x1234)));
            Assert.Equal("CRC mismatch!", update.ErrorMessage);

            Assert.False(update.LoadLutFromStream("length", TestData.LutFile(TestData.Table(100), statedLength: 100)));
            Assert.Equal("File size mismatch!", update.ErrorMessage);
        }
    }
}
