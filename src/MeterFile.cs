/*
 * Moves files between the host and a Genesis meter by writing request blocks to Configexchange
 * registers and reading their replies. Each transfer opens the file to get a meter-side handle in
 * _filePointer, positions and checks the file pointer, moves data in chunks of at most
 * MaxRawDataSize bytes, then closes the handle. Write, create and erase calls only proceed when
 * the name matches one passed earlier to UnlockEraseWriteMeterFile. During each exchange the
 * shared CommunicationConfig.RequestRetries is set to zero and the local loops do the retrying; it
 * is set back to CommandWriteRetries afterwards. Progress is reported through OnProcessUpdate and
 * ProcessedBytesCtr.
 */
using Logic.ProductionToProductMapper;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Utils.Crc16Ccitt;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    public class MeterFile : IProcessState
    {

        #region Genesis Meter Vars
        /// <summary>
        /// Largest payload sent or read in one register access; a 130-byte buffer goes out as 56,
        /// 56 and 18 bytes.
        /// </summary>
        private const int MaxRawDataSize = 56;
        private const int ExtremeFileWriteTimeoutMs = 30000;
        private const int ExtendedFileIoTimeoutMs = 5000;
        /// <summary>
        /// Used both as the value restored to CommunicationConfig.RequestRetries and as the retry
        /// bound of the local loops, which allows three attempts in total.
        /// </summary>
        private const int CommandWriteRetries = 2;

        public event EventHandler<ProcessExecEventArgs> OnProcessUpdate;
        private readonly IGenesisMeter _currentGenesis;
        /// <summary>
        /// Handle returned by the meter on open; values of zero or below mean no file is open, and
        /// CloseMeterFile refuses to run then.
        /// </summary>
        private int _filePointer;

        private const string StrNewFileReadWriteMode = "w";
        private const string StrOpenFileReadOnlyMode = "r";
        private const string StrOpenFileReadWriteMode = "r+";

        /// <summary>
        /// These match the C fseek origins SEEK_SET and SEEK_END and go to the meter as the third
        /// word of a seek request.
        /// </summary>
        private const int FSeekStartOfFile = 0;
        private const int FSeekEndOfFile = 2;

        public void SetExtremeFileWriteTimeout()
        {
            _fileWriteTimeOutMs = ExtremeFileWriteTimeoutMs;
        }
        public void SetDefaultFileWriteTimeout()
        {
            _fileWriteTimeOutMs = ExtendedFileIoTimeoutMs;
        }

        /// <summary>
        /// Response timeout applied only while file data is written; the two Set methods above
        /// switch it between 5 s and 30 s.
        /// </summary>
        private int _fileWriteTimeOutMs = ExtendedFileIoTimeoutMs;

        public MeterFile(IGenesisMeter genesisMeter)
        {
            _currentGenesis = genesisMeter;
            // An empty name matches no delimited file name, so writes, creates and erases fail
            // until UnlockEraseWriteMeterFile is called.
            _fileName = "";
            _stopProcess = false;
}

        #endregion

        #region File Names
        public const string StrMeterConfigFile = @"0\config";

        public const string StrMeterTstFile = @"1\tstfile";
        public const string StrMeterEngLogIndexFile = @"1\logindex";

        //EMEA based
        public static readonly string[] EmeaLogs = { @"1\fdrdata", @"1\logdata", @"1\evtdata" };

        //NA based
        public static readonly string[] NaLogs = { @"1\NAalarm", @"1\NAconfig", @"1\NApress", @"1\NAstate", @"1\NAtempC", @"1\NAwater" };

        public static readonly string[] FilesToKeep = { @"0\password", @"0\config", @"1\logindex", @"1\mettbl", @"1\mettbl_b", @"1\powcorr" }; // files that will not be removed during erase action
        public static readonly string[] FilesToRemove = { @"1\upg", @"1\upgrade", @"1\tstfile" }; // files that will be removed during erase action

        #endregion

        #region Genesis Meter Directories
        public const string StrMeterDrive0 = @"0\";
        public const string StrMeterDrive1 = @"1\";

        #endregion

        #region Genesis Meter File-Handler Vars
        /// <summary>
        /// Name unlocked for write or erase, always stored with a trailing StringDelimiter so the
        /// comparisons in the write paths match.
        /// </summary>
        private string _fileName;

        private int _overallBytesCtr;
        /// <summary>
        /// Terminates every name and mode string sent to the meter; methods append it when the
        /// caller's string lacks it.
        /// </summary>
        public const char StringDelimiter = '\0';

        public int ProcessedBytesCtr;
        /// <summary>
        /// The divisor is forced to 1 when no total is known, so an idle object reports 0 instead
        /// of dividing by zero.
        /// </summary>
        public double ProcessCtrPercent => 100.0 * ProcessedBytesCtr / (_overallBytesCtr > 0 ? _overallBytesCtr : 1);

        private bool _stopProcess;
        public bool StopProcess
        {
            get
            {
                return _stopProcess;
            }
            set
            {
                // Setting the flag in either direction also puts the protocol response timeout
                // back to its default, undoing any extended file-write timeout.
                _currentGenesis?.TransmitProtocol?.SetDefaultResponseTimeout();
                _stopProcess = value;
            }
        }

        #endregion

        #region Genesis Meter File-Handler Methods

        /// <summary>
        /// Writes dataBytes at fileOffset and succeeds only if the meter then reports the same byte
        /// count as sent and a pointer at fileOffset plus that count. Offset 0 opens with "w", so
        /// the file is created or truncated; a positive offset opens with "r+" and seeks there
        /// first. Progress goes back to 0 and the handle is closed whichever way the method ends
        /// after a successful open.
        /// </summary>
        public bool WriteMeterFile(string fileName, byte[] dataBytes, int fileOffset = 0)
        {
            var success = true;

            ProcessedBytesCtr = 0;
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", 0));
            _overallBytesCtr = dataBytes.Length;
            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            // Rejects any file not unlocked by UnlockEraseWriteMeterFile with exactly this
            // delimited name.
            if (_fileName != fileName) return false;

            var accessMode = fileOffset == 0 ? StrNewFileReadWriteMode : StrOpenFileReadWriteMode;
            if (!OpenMeterFile(fileName, accessMode)) return false;

            if (fileOffset > 0)
            {
                success = SetFilePointerOffset(fileOffset);
                if (success)
                {
                    // The pointer is read back and compared to catch a seek the meter acknowledged
                    // but did not carry out.
                    if (!ReadFilePointerOffset(out var fileCursorPos) || fileOffset != fileCursorPos) success = false;
                }
            }

            if (success && !_stopProcess)
            {
                _currentGenesis.TransmitProtocol?.SetResponseTimeout(_fileWriteTimeOutMs);
                CommunicationConfig.RequestRetries = 0;
                // Announces the transfer as three Int32 words: 1, total length, and the open
                // handle.
                var buildRpcInt32 = BuildRpcInt32(1, dataBytes.Length, _filePointer);
                success = _currentGenesis.WriteRegister(Register.Configexchange.FileWrite, buildRpcInt32);

                // Ceiling division: 130 bytes gives 2 full blocks plus a remainder, so dataSize
                // becomes 3.
                var dataSize = dataBytes.Length / MaxRawDataSize;
                if (dataBytes.Length % MaxRawDataSize != 0)
                {
                    dataSize++;
                }

                var dataRecord = new List<byte>();
                dataRecord.AddRange(dataBytes);
                var dataPacket = new List<byte>();

                var blockCount = 0;
                while (success && blockCount < dataSize && !_stopProcess)
                {
                    var dataStart = blockCount * MaxRawDataSize;
                    // The last block takes only what remains; for 130 bytes the third block starts
                    // at 112 and is 18 bytes long.
                    var dataFrameSize = dataStart + MaxRawDataSize > dataRecord.Count
                        ? dataRecord.Count - dataStart
                        : MaxRawDataSize;
                    dataPacket.Clear();
                    dataPacket.AddRange(dataRecord.GetRange(dataStart, dataFrameSize));
                    success = _currentGenesis.WriteRegister(Register.Configexchange.FileWrite, dataPacket.ToArray());
                    ProcessedBytesCtr += dataFrameSize;
                    // After the first 56 of 130 bytes this reports about 43.1 percent.
                    var percent = 100.0 * ProcessedBytesCtr / (_overallBytesCtr > 0 ? _overallBytesCtr : 1);
                    OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", percent));
                    blockCount++;
                }

                var writtenBytes = 0;
                var ptrVal = 0;
                if (success)
                {
                    // The FileWrite register reads back the number of bytes the meter stored,
                    // which must equal the bytes sent.
                    writtenBytes = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.FileWrite));
                    ReadFilePointerOffset(out ptrVal);
                }
                _currentGenesis.TransmitProtocol?.SetDefaultResponseTimeout();

                CommunicationConfig.RequestRetries = CommandWriteRetries;

                // If the chunk loop failed, writtenBytes and ptrVal stay 0, so the check also
                // fails unless nothing was sent at offset 0.
                if (writtenBytes != ProcessedBytesCtr || ptrVal != fileOffset + writtenBytes)
                {
                    success = false;
                }
            }
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", 0));
            ProcessedBytesCtr = 0;
            _overallBytesCtr = 0;
            success &= CloseMeterFile();

            return success;
        }

        /// <summary>
        /// Packs three Int32 values as 12 bytes in the machine's byte order, e.g. (1, 130, 5)
        /// becomes 1, 130 and 5 each as four bytes in sequence.
        /// </summary>
        private static byte[] BuildRpcInt32(int first, int second, int last)
        {
            var buildRpcInt32 = new List<byte>();
            buildRpcInt32.AddRange(BitConverter.GetBytes(first));
            buildRpcInt32.AddRange(BitConverter.GetBytes(second));
            buildRpcInt32.AddRange(BitConverter.GetBytes(last));
            return buildRpcInt32.ToArray();
        }

        /// <summary>
        /// Opens read-only, finds the size by seeking to the end, asks the meter for that many
        /// bytes, then repeatedly reads the FileRead register for how many bytes are ready and
        /// fetches them in blocks of up to 56. A count of zero or less ends the outer loop, so
        /// readBackData may hold fewer bytes than the file size. The result is the close result
        /// once the size lookup has succeeded.
        /// </summary>
        public bool ReadMeterFile(string fileName, out List<byte> readBackData)
        {
            ProcessedBytesCtr = 0;
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", 0));

            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            readBackData = new List<byte>();

            if (!OpenMeterFile(fileName, StrOpenFileReadOnlyMode)) return false;

            int fileSize;
            if (!GetFileSizeInternal(fileName, out fileSize))
            {
                CloseMeterFile();
                return false;
            }
            _overallBytesCtr = fileSize;
            CommunicationConfig.RequestRetries = 0;
            if (fileSize > 0)
            {
                var buildRpcInt32 = BuildRpcInt32(1, fileSize, _filePointer);
                _currentGenesis.WriteRegister(Register.Configexchange.FileRead, buildRpcInt32);
                while (fileSize > 0 && !_stopProcess)
                {
                    var dataGet = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.FileRead));
                    // Reducing the remaining size by each ready count ends the loop once the whole
                    // file has arrived; a non-positive count forces it to end at once.
                    fileSize = dataGet > 0 ? fileSize - dataGet : 0;
                    while (dataGet > 0)
                    {
                        var size = dataGet > MaxRawDataSize ? MaxRawDataSize : dataGet;
                        readBackData.AddRange(_currentGenesis.ReadRegister(Register.Configexchange.FileRead, size));
                        dataGet -= size;
                        ProcessedBytesCtr += size;
                        var percent = 100.0 * ProcessedBytesCtr / (_overallBytesCtr > 0 ? _overallBytesCtr : 1);
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", percent));
                    }
                }
            }
            ProcessedBytesCtr = 0;
            _overallBytesCtr = 0;
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("", 0));

            CommunicationConfig.RequestRetries = CommandWriteRetries;

            return CloseMeterFile();
        }

        /// <summary>
        /// Lists names on a drive that match wildcard by writing the pattern and a position index
        /// to the Catalogue register, then reading back a name and the next index. The loop ends
        /// when the index no longer changes or StopProcess is set; names get the drive prefix and
        /// are sorted. Returns true only if at least one name was found.
        /// </summary>
        public bool ReadMeterFileCatalog(out List<string> files, string drive, string wildcard="*")
        {
            files = new List<String>();

            if (!wildcard.Contains(StringDelimiter)) wildcard += StringDelimiter;

            int next = 0;
            // Clears any earlier stop request so a previous abort does not cut the listing short.
            _stopProcess = false;
            while (!_stopProcess)
            {
                Thread.Sleep(1);
                var current = next;

                var fileDirectory = drive + wildcard;
                _currentGenesis.WriteRegister(Register.Configexchange.Catalogue, fileDirectory);
                _currentGenesis.WriteRegister(Register.Configexchange.Catalogue, next);

                string file = "";
                string oldFile;

                // read out file catalog
                do
                {
                    oldFile = file;
                    file += RegisterConverter.ByteArrayToValue<string>(_currentGenesis.ReadRegister(Register.Configexchange.Catalogue));
                }
                while (!file.Contains(StringDelimiter) && oldFile != file);
                
                if (!string.IsNullOrEmpty(file))
                {
                    next = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.Catalogue));
                }

                // An unchanged index means the meter has no further entry, so the name just read
                // is not added.
                if (next == current)
                {
                    break;
                }

                // Only the text before the first delimiter is the name; anything after it is
                // discarded.
                var fileNames = file.Split(StringDelimiter);
                var element = drive + fileNames[0];
                files.Add(element);
            }

            files.Sort();
            return files.Count > 0;
        }

        /// <summary>
        /// Creates or truncates the unlocked file and, for a positive size, seeks to fileSize - 1
        /// and writes one byte there so the file reaches fileSize bytes. For size 100 the seek goes
        /// to 99 and success requires the pointer afterwards to be 100. With fileSize 0 the file is
        /// only created and closed.
        /// </summary>
        public bool CreateEmptyMeterFile(string fileName, int fileSize = 0)
        {
            var success = true;

            if (_currentGenesis == null || !_currentGenesis.IsLoggedOn) return false;

            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            if (_fileName != fileName) return false;

            if (!OpenMeterFile(fileName, StrNewFileReadWriteMode)) return false;

            if (fileSize > 0)
            {
                success = SetFilePointerOffset(fileSize - 1);
                success &= ReadFilePointerOffset(out var filePos);
                success &= (fileSize - 1) == filePos;
            }

            if (success && !_stopProcess && fileSize > 0)
            {
                _currentGenesis.TransmitProtocol?.SetResponseTimeout(_fileWriteTimeOutMs);
                CommunicationConfig.RequestRetries = 0;
                var buildRpcInt32 = BuildRpcInt32(1, 1, _filePointer);
                success = _currentGenesis.WriteRegister(Register.Configexchange.FileWrite, buildRpcInt32);
                success &= _currentGenesis.WriteRegister(Register.Configexchange.FileWrite, 255); 

                var writtenBytes = 0;
                if (success)
                {
                    _currentGenesis.ReadRegister(Register.Configexchange.FileWrite);
                    // Here the pointer after the one-byte write is read, not the write count; it
                    // must equal fileSize for success.
                    ReadFilePointerOffset(out writtenBytes);
                }
                _currentGenesis.TransmitProtocol?.SetDefaultResponseTimeout();
                CommunicationConfig.RequestRetries = CommandWriteRetries;

                if (writtenBytes != fileSize)
                {
                    success = false;
                }
            }
            success &= CloseMeterFile();
            return success;
        }

        /// <summary>
        /// Opens the file read-only, seeks to its end and reads the pointer as the size, then
        /// closes it. ReadFilePointerOffset treats a pointer of 0 as failure, so an empty file
        /// yields size 0 with a false result.
        /// </summary>
        public bool GetFileSize(string fileName, out int fileSize)
        {
            fileSize = 0;

            if (_currentGenesis == null || !_currentGenesis.IsLoggedOn) return false;

            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            if (!OpenMeterFile(fileName, StrOpenFileReadOnlyMode)) return false;

            var success = SetFilePointerOffset(FSeekStartOfFile, FSeekEndOfFile);
            success &= ReadFilePointerOffset(out fileSize);
            success &= CloseMeterFile();

            return success;
        }

        /// <summary>
        /// Works on the file already open through _filePointer: seeks to the end, reads the pointer
        /// as the size, then seeks back to the start so a following read begins at byte 0.
        /// </summary>
        private bool GetFileSizeInternal(string fileName, out int fileSize)
        {
            fileSize = 0;
            var success = SetFilePointerOffset(FSeekStartOfFile, FSeekEndOfFile);
            success &= ReadFilePointerOffset(out fileSize);
            success &= SetFilePointerOffset(FSeekStartOfFile, FSeekStartOfFile);
            return success;
        }

        /// <summary>
        /// Reads the whole file and compares its first dataBytes.Length bytes; a file longer than
        /// dataBytes still passes, a shorter or empty one fails.
        /// </summary>
        public bool VerifyMeterFile(string fileName, byte[] dataBytes)
        {
            var success = true;

            if (_currentGenesis == null || !_currentGenesis.IsLoggedOn) return false;

            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            var readableData = ReadMeterFile(fileName, out var readBackData);
            if (!readableData || readBackData == null || readBackData.Count == 0) return false;
            if (readBackData.Count < dataBytes.Length) return false;

            for (var i = 0; i < dataBytes.Length; i++)
            {
                if (readBackData[i] != dataBytes[i])
                {
                    success = false;
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Sends the remove request for an unlocked name and returns true once it has been sent,
        /// without reading back a status.
        /// </summary>
        public bool EraseMeterFile(string fileName)
        {
            if (_currentGenesis == null || !_currentGenesis.IsLoggedOn) return false;
            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;

            if (_fileName != fileName) return false;

            CommunicationConfig.RequestRetries = 0;
            _currentGenesis.WriteRegister(Register.Configexchange.FileRemove, fileName, true, true);
            CommunicationConfig.RequestRetries = CommandWriteRetries;
            return true;
        }

        /// <summary>
        /// Records the name that later write, create and erase calls must match; only one name is
        /// unlocked at a time.
        /// </summary>
        public bool UnlockEraseWriteMeterFile(string fileName)
        {
            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            _fileName = fileName;
            return true;
        }

        #region Genesis Meter Interface

        /// <summary>
        /// Sends handle, offset and origin, and succeeds when the write is accepted and the
        /// register then reads back 0. For an end-of-file origin the offset is forced to 0, so the
        /// pointer lands exactly at the file size.
        /// </summary>
        private bool SetFilePointerOffset(int filePointerOffset = 0, int fSeekPara = FSeekStartOfFile)
        {
            var success = false;
            var retries = 0;
            if (FSeekEndOfFile == fSeekPara) {
                filePointerOffset = FSeekStartOfFile;
            }

            do
            {
                CommunicationConfig.RequestRetries = 0;
                var buildRpcInt32 = BuildRpcInt32(_filePointer, filePointerOffset, fSeekPara);
                success = _currentGenesis.WriteRegister(Register.Configexchange.SetFilePointerOffset, buildRpcInt32);
                success &= (RegisterConverter.ByteArrayToValue<uint>(_currentGenesis.ReadRegister(Register.Configexchange.SetFilePointerOffset)) == 0);
                CommunicationConfig.RequestRetries = CommandWriteRetries;
            }
            while (!success && retries++ < CommandWriteRetries);

            return success;
        }

        /// <summary>
        /// Requests the current pointer for the open handle and retries while the value is zero or
        /// negative; returns true only for a positive pointer.
        /// </summary>
        private bool ReadFilePointerOffset(out int filePointerOffset)
        {
            var retries = 0;
            CommunicationConfig.RequestRetries = 0;
            do
            {
                _currentGenesis.WriteRegister(Register.Configexchange.GetFilePointerOffset, _filePointer, false);
                
                //read pointer position in file
                filePointerOffset = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.GetFilePointerOffset));
            }
            while (0 >= filePointerOffset && retries++ < CommandWriteRetries);
            CommunicationConfig.RequestRetries = CommandWriteRetries;
            return 0 < filePointerOffset;
        }
        /// <summary>
        /// Sends the delimited name padded with \0 to a multiple of four bytes, followed by the
        /// delimited mode. For "1\tstfile" the 9 characters with delimiter grow to 12, then "r\0"
        /// is appended. A positive handle read back from FileOpen marks success.
        /// </summary>
        private bool OpenMeterFile(string fileName, string accessMode)
        {
            if (_currentGenesis == null || !_currentGenesis.IsLoggedOn) return false;
            if (!fileName.Contains(StringDelimiter)) fileName += StringDelimiter;
            if (!accessMode.Contains(StringDelimiter)) accessMode += StringDelimiter;

            var fileNameEven = new List<char>();
            fileNameEven.AddRange(fileName.ToCharArray());

            //pad file name with \0 to a multiple of 4 bytes
            while (fileNameEven.Count % 4 != 0)
            {
                fileNameEven.Add(StringDelimiter);
            }
            var retries = 0;
            var success = false;
            CommunicationConfig.RequestRetries = 0;
            do
            {
                var writeFileName = new string(fileNameEven.ToArray());
                writeFileName += accessMode;

                success = (_currentGenesis.WriteRegister(Register.Configexchange.FileOpen, writeFileName, false));
                if (success)
                {
                    _filePointer = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.FileOpen));
                }

            }
            while ((_filePointer <= 0 || !success) && retries++ < CommandWriteRetries);
            CommunicationConfig.RequestRetries = CommandWriteRetries;
            return _filePointer > 0 && success;

        }

        /// <summary>
        /// Closes the handle and succeeds when the write is accepted and FileClose reads back 0; up
        /// to three attempts are made.
        /// </summary>
        private bool CloseMeterFile()
        {
            if (0 >= _filePointer) return false;
            CommunicationConfig.RequestRetries = 0;
            var success = false;
            var retries = 0;
            do
            {
                success = _currentGenesis.WriteRegister(Register.Configexchange.FileClose, _filePointer);
                success &= RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Configexchange.FileClose)) == 0;
            }
            while (!success && retries++ < CommandWriteRetries);
            CommunicationConfig.RequestRetries = CommandWriteRetries;

            return success;
        }

#endregion
    }
        #endregion
}
