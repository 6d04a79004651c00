// Stand-in for the Genesis water meter, a device these machines lack and that is not rebuilt.
// It answers the register protocol that MeterFile speaks at once, from files and registers that it
// keeps in memory; nothing it answers is canned, everything is computed from what was written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Stubs
{
    public class SimulatedGenesisMeter : IGenesisMeter, ITransmitProtocol
    {
        public const int DefaultResponseTimeoutMs = 1000;

        private class OpenFile
        {
            public string Name;
            public int Position;
        }

        private readonly Dictionary<int, OpenFile> _openFiles = new Dictionary<int, OpenFile>();
        private int _lastHandle;
        private int _openAnswer;
        private int _closeAnswer;
        private uint _seekAnswer;
        private int _positionAnswer;
        private OpenFile _writeFile;
        private int _writeRemaining;
        private int _writtenCount;
        private OpenFile _readFile;
        private int _readRemaining;
        private string _cataloguePattern = "";
        private int _catalogueIndex;
        private bool _catalogueNameSent;

        /// <summary>
        /// The meter's files, keyed by their full name such as 1\mettbl.
        /// </summary>
        public Dictionary<string, List<byte>> Files { get; } = new Dictionary<string, List<byte>>();

        /// <summary>
        /// The plain registers, as the bytes last written to them.
        /// </summary>
        public Dictionary<string, byte[]> Registers { get; }

        public List<string> Log { get; } = new List<string>();
        public DisplayCodes? LastDisplayCode { get; private set; }
        public int ResponseTimeoutMs { get; private set; } = DefaultResponseTimeoutMs;

        public ITransmitProtocol TransmitProtocol => this;
        public bool IsLoggedOn { get; private set; }
        public string PcbId { get; }
        public List<MeterApplications> MeterAppListVersion { get; }
        public byte MetrologyUpgradePermission { get; set; }
        public string LutCrc { get; private set; } = "";

        public SimulatedGenesisMeter(string pcbId, List<MeterApplications> apps,
            Dictionary<string, byte[]> registers = null)
        {
            PcbId = pcbId;
            MeterAppListVersion = apps;
            Registers = registers != null ? new Dictionary<string, byte[]>(registers) : new Dictionary<string, byte[]>();
        }

        public bool ReLogin()
        {
            IsLoggedOn = true;
            return true;
        }

        public void Logout()
        {
            IsLoggedOn = false;
        }

        public void SetResponseTimeout(int timeoutMs)
        {
            ResponseTimeoutMs = timeoutMs;
        }

        public void SetDefaultResponseTimeout()
        {
            ResponseTimeoutMs = DefaultResponseTimeoutMs;
        }

        public void SetProcessState(DisplayCodes displayCode, bool logout = false)
        {
            LastDisplayCode = displayCode;
            if (logout) Logout();
        }

        public bool StoreAllConfigurations()
        {
            return IsLoggedOn;
        }

        public void CheckRegionSizeLutCrc()
        {
            var crc = RegisterConverter.ByteArrayToValue<ushort>(ReadRegister(Register.Genesisflow.LookupFileCrc));
            LutCrc = $"0x{crc:X4}";
        }

        public void WriteLog(string message)
        {
            Log.Add(message);
        }

        /// <summary>
        /// This stub tries each write once, whenever it is logged on, and ignores retries and
        /// checkAck; the interface states that a null retries means
        /// CommunicationConfig.RequestRetries. ReadRegister ignores retries as well.
        /// </summary>
        public virtual bool WriteRegister<T>(string register, T value, bool logErrors = true, bool checkAck = true, int? retries = null)
        {
            var success = IsLoggedOn && Write(register, value, RegisterConverter.ValueToByteArray(value));
            if (!success && logErrors) WriteLog($"Write of {register} refused");
            return success;
        }

        public byte[] ReadRegister(string register, int? length = null, int? retries = null)
        {
            if (!IsLoggedOn) return new byte[0];
            switch (register)
            {
                case Register.Configexchange.FileOpen:
                    return RegisterConverter.ValueToByteArray(_openAnswer);
                case Register.Configexchange.FileClose:
                    return RegisterConverter.ValueToByteArray(_closeAnswer);
                case Register.Configexchange.SetFilePointerOffset:
                    return RegisterConverter.ValueToByteArray(_seekAnswer);
                case Register.Configexchange.GetFilePointerOffset:
                    return RegisterConverter.ValueToByteArray(_positionAnswer);
                case Register.Configexchange.FileWrite:
                    return RegisterConverter.ValueToByteArray(_writtenCount);
                case Register.Configexchange.FileRead:
                    return ReadFileData(length);
                case Register.Configexchange.Catalogue:
                    return ReadCatalogue();
                default:
                    return Registers.TryGetValue(register, out var stored) ? stored : new byte[length ?? 4];
            }
        }

        private bool Write<T>(string register, T value, byte[] bytes)
        {
            switch (register)
            {
                case Register.Configexchange.FileOpen:
                    _openAnswer = Open(Encoding.ASCII.GetString(bytes));
                    return true;
                case Register.Configexchange.FileClose:
                    _closeAnswer = _openFiles.Remove(Int(bytes, 0)) ? 0 : -1;
                    return true;
                case Register.Configexchange.SetFilePointerOffset:
                    _seekAnswer = Seek(Int(bytes, 0), Int(bytes, 1), Int(bytes, 2)) ? 0u : 1u;
                    return true;
                case Register.Configexchange.GetFilePointerOffset:
                    _positionAnswer = _openFiles.TryGetValue(Int(bytes, 0), out var file) ? file.Position : -1;
                    return true;
                case Register.Configexchange.FileWrite:
                    return _writeRemaining > 0 ? WriteFileData(bytes) : RequestWrite(bytes);
                case Register.Configexchange.FileRead:
                    _readFile = _openFiles.TryGetValue(Int(bytes, 2), out var readFile) ? readFile : null;
                    _readRemaining = Int(bytes, 0) * Int(bytes, 1);
                    return _readFile != null;
                case Register.Configexchange.FileRemove:
                    Files.Remove(UpToDelimiter(Encoding.ASCII.GetString(bytes)));
                    return true;
                case Register.Configexchange.Catalogue:
                    if (value is string pattern) _cataloguePattern = UpToDelimiter(pattern);
                    else _catalogueIndex = Int(bytes, 0);
                    _catalogueNameSent = false;
                    return true;
                default:
                    Registers[register] = bytes.ToArray();
                    return true;
            }
        }

        /// <summary>
        /// Opens like C's fopen: name up to '\0', '\0' padding, mode up to '\0'. Answers the
        /// handle, 0 when the open failed.
        /// </summary>
        private int Open(string request)
        {
            var name = UpToDelimiter(request);
            var mode = UpToDelimiter(request.Substring(name.Length).TrimStart('\0'));
            if (mode == "w") Files[name] = new List<byte>();
            else if ((mode != "r" && mode != "r+") || !Files.ContainsKey(name)) return 0;

            _openFiles[++_lastHandle] = new OpenFile { Name = name };
            return _lastHandle;
        }

        private bool Seek(int handle, int offset, int whence)
        {
            if (!_openFiles.TryGetValue(handle, out var file)) return false;
            var origin = whence == 0 ? 0 : whence == 1 ? file.Position : Files[file.Name].Count;
            if (origin + offset < 0) return false;
            file.Position = origin + offset;
            return true;
        }

        private bool RequestWrite(byte[] request)
        {
            if (!_openFiles.TryGetValue(Int(request, 2), out _writeFile)) return false;
            _writeRemaining = Int(request, 0) * Int(request, 1);
            _writtenCount = 0;
            return true;
        }

        private bool WriteFileData(byte[] data)
        {
            if (!Files.TryGetValue(_writeFile.Name, out var content)) return false;
            var count = Math.Min(_writeRemaining, data.Length);
            // a position past the end fills the gap with zeros
            while (content.Count < _writeFile.Position) content.Add(0);
            var overwrite = Math.Min(count, content.Count - _writeFile.Position);
            content.RemoveRange(_writeFile.Position, overwrite);
            content.InsertRange(_writeFile.Position, data.Take(count));
            _writeFile.Position += count;
            _writeRemaining -= count;
            _writtenCount += count;
            return true;
        }

        /// <summary>
        /// Without a length: how many of the requested bytes are ready; with one: the next bytes.
        /// </summary>
        private byte[] ReadFileData(int? length)
        {
            if (_readFile == null || !Files.TryGetValue(_readFile.Name, out var content)) return new byte[0];
            var ready = Math.Max(0, Math.Min(_readRemaining, content.Count - _readFile.Position));
            if (length == null) return RegisterConverter.ValueToByteArray(ready);

            var data = content.Skip(_readFile.Position).Take(Math.Min(length.Value, ready)).ToArray();
            _readFile.Position += data.Length;
            _readRemaining -= data.Length;
            return data;
        }

        /// <summary>
        /// Answers the name (without its drive, ending in '\0') of the file at the catalogue index,
        /// then the next index.
        /// </summary>
        private byte[] ReadCatalogue()
        {
            if (_catalogueNameSent)
            {
                _catalogueNameSent = false;
                return RegisterConverter.ValueToByteArray(++_catalogueIndex);
            }
            _catalogueNameSent = true;
            var drive = _cataloguePattern.Substring(0, _cataloguePattern.IndexOf('\\') + 1);
            var wildcard = "^" + Regex.Escape(_cataloguePattern.Substring(drive.Length))
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            var names = Files.Keys.Where(f => f.StartsWith(drive, StringComparison.Ordinal))
                .Select(f => f.Substring(drive.Length))
                .Where(f => Regex.IsMatch(f, wildcard))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            return _catalogueIndex < names.Count
                ? Encoding.ASCII.GetBytes(names[_catalogueIndex] + '\0')
                : new byte[0];
        }

        private static string UpToDelimiter(string text)
        {
            var end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        private static int Int(byte[] bytes, int index)
        {
            return RegisterConverter.ByteArrayToValue<int>(bytes.Skip(index * 4).Take(4).ToArray());
        }
    }
}
