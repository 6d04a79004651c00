/*
 * Loads a lookup-table file from disk or from a byte list, checks its CRC and size, then writes
 * the same bytes to the meter files "1\mettbl" and "1\mettbl_b", reads both back for comparison,
 * and finally writes the file CRC and a store-calibration command to meter registers.
 * UpdatePreparation must run first: it logs in, creates the MeterFile helper, saves selected
 * register values and writes temporary ones. UpdateMeterLut then drives the state machine until it
 * returns to Idle or StopUpdateProcess is set, and ExitPreparation restores the saved registers
 * and logs out. LutFile must be loaded beforehand, otherwise every step returns false. Progress
 * and errors are reported through _actualOperation, _operationCtr, ErrorMessage and
 * OnProcessUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    public class MeterLutUpdate : IProcessState
    {
        // LUT update errors
        private const uint LutCrcErrorMask = 0x08000000;

        // NOTE: Make sure these values align with those in meter updater
        public const uint EmeaFwThresholdForLutFile = 0x1200; // FW versions equal to or above this threshold needs to use the lut file
        public const uint NaFwThresholdForLutFile = 0x2000; // FW versions equal to or above this threshold needs to use the lut file

        // Retries to use during LUT update procedure
        private const int RegisterWriteRetries = 0;
        private const int FileWriteRetries = 1;
        /// <summary>
        /// FileWriteRetries = 1 lets each erase, download or compare step run at most twice.
        /// UpdateProcedureRetries = 1 lets the whole download, compare and finalize sequence
        /// restart once after its first StepFailed.
        /// </summary>
        private const int UpdateProcedureRetries = 1;
        /// <summary>
        /// Evaluates to 1 * 2 * 2 = 4. RepeatLutUpdate compares _updateProcedureRetryCtr against it
        /// before switching MeterFile to the extreme write timeout.
        /// </summary>
        private const int IncreaseTimeoutUpdateProcedureRetries = UpdateProcedureRetries * 2 * 2;
        /// <summary>
        /// Counts whole-procedure retries. It is reset in StartInitial and in ResetAll, and
        /// GetLutUpdateStateOperation appends it to the status text.
        /// </summary>
        private int _updateProcedureRetryCtr;
        /// Progress bar handling
        public event EventHandler<ProcessExecEventArgs> OnProcessUpdate;
        /// <summary>
        /// Subscribed to the active MeterFile's progress event in UpdatePreparation and
        /// unsubscribed in ExitPreparation and Dispose. The body is empty here, so a derived class
        /// must override it to see MeterFile progress.
        /// </summary>
        public virtual void ProcessUpdate_Event(object sender, ProcessExecEventArgs e) { }

        // Objects accessed from outside
        private IGenesisMeter _genesisMeter;
        private MeterFile _meterFile;
        private string _actualOperation;
        private Consts.LutUpdateState _lutUpdateState;
        /// <summary>
        /// Holds the last state the state machine acted on. Comparing it with _lutUpdateState lets
        /// each state's work run once per transition.
        /// </summary>
        private Consts.LutUpdateState _lutBackupUpdateState;
        public MeterLutFile LutFile; // Can be viewed within GenBox in Verify LUT File

        // Operation tracker values
        private List<string> _meterFilesDrive1;
        /// <summary>
        /// Denominator for OverallProcessCtrPercent. Each step increments _operationCtr and undoes
        /// the increment when that step fails.
        /// </summary>
        private const int NumberOfOperations = 11;
        private int _operationCtr;

        // Overall percent complete
        public double OverallProcessCtrPercent
        {
            // For example, _operationCtr = 8 gives 100.0 * 8 / 11 ≈ 72.7. Floating-point division
            // avoids integer truncation.
            get { return (100.0 * _operationCtr / NumberOfOperations); }            
        }
        public double SingleFileProcessCtrPercent
        {
            // Returns 0.0 whenever no MeterFile exists, which is before UpdatePreparation and
            // after ExitPreparation or Dispose.
            get { return _meterFile?.ProcessCtrPercent ?? 0.0; }
        }
        /// <summary>
        /// Maps register names to the values written during the update. It is filled only by the
        /// constructor, according to which meter applications are installed.
        /// </summary>
        private readonly Dictionary<string, byte[]> _registersBeforeUpdate = new Dictionary<string, byte[]>();
        /// <summary>
        /// Filled in UpdatePreparation with the values read from the meter before the temporary
        /// values are written. ExitPreparation writes these back.
        /// </summary>
        private Dictionary<string, byte[]> _registersAfterUpdate = new Dictionary<string, byte[]>();

        public string ErrorMessage;
        private bool _stopUpdateProcess;

       
        public MeterLutUpdate(IGenesisMeter genesisMeter)
        {
            // With a null meter the object keeps no meter and no temporary registers. A later
            // AssignGenesis sets the meter, but _registersBeforeUpdate stays empty.
            if (genesisMeter == null)
                return;

            AssignGenesis(genesisMeter);

            // Set application specific register values to stop any periodic activity we want disabled
            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "GENESISFLOW" && f.IsInstalled))
            {
                // Dictionary.Add throws on a duplicate key, and each key is added at most once
                // here because each application check runs once. LedMode gets a one-byte zero
                // array and SampleRate gets 0x01.
                _registersBeforeUpdate.Add(Register.Genesisflow.LedMode, new byte[1]);
                _registersBeforeUpdate.Add(Register.Genesisflow.SampleRate, new byte[] {0x01});
            }
            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "METROLOGYASST" && f.IsInstalled))
                _registersBeforeUpdate.Add(Register.Metrologyasst.PulseMode, new byte[1]);
            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "SENSUSRADIO" && f.IsInstalled))
                _registersBeforeUpdate.Add(Register.Sensusradio.WakeupInterval, new byte[] {0x06});
        }

        public void AssignGenesis(IGenesisMeter genesisMeter)
        {
            _genesisMeter = genesisMeter;
            _actualOperation = "";
            _lutUpdateState = Consts.LutUpdateState.Idle;
        }
        public void Dispose()
        {
            if (_meterFile == null)
                return;

            // Catch progress updates
            _meterFile.OnProcessUpdate -= ProcessUpdate_Event;

            _meterFile = null;
        }
        public string GetActualOperation()
        {
            return _actualOperation;
        }
        /// <summary>
        /// Called for example for UI update in GenBox
        /// </summary>
        public string GetLutUpdateStateOperation()
        {
            string operation = Consts.LutUpdateStateInfo.GetTextFromState(_lutUpdateState);
            // Idle returns only the state text, with no retry suffix.
            if (_lutUpdateState == Consts.LutUpdateState.Idle)
                return operation;

            // Add retries
            operation += (_updateProcedureRetryCtr > 0) ? $"Retry {_updateProcedureRetryCtr}" : "";
            // The retry text is appended with no separator. After the first StepFailed the result
            // is the state text immediately followed by "Retry 1".
            return operation;
        }
        /// <summary>
        /// Logs out and back in. The steps below call this before each file operation and after
        /// failures so they start from a fresh session.
        /// </summary>
        public void ReestablishMeterFileSystem()
        {
            _genesisMeter?.Logout();
            _genesisMeter?.ReLogin();            
        }
        public bool StopUpdateProcess
        {
            get { return _stopUpdateProcess; }
            set
            {
                // Setting this property always switches the state to UpdateFailed, even when the
                // value is false. Callers that clear the flag set the state again afterwards, as
                // UpdateMeterLut and ResetAll do.
                _stopUpdateProcess = value;
                if (_meterFile != null)
                {
                    // Passes the stop request to MeterFile so a file transfer in progress can see
                    // it too.
                    _meterFile.StopProcess = value;
                }                
                _lutUpdateState = Consts.LutUpdateState.UpdateFailed;
            }
        }
        public bool  UpdateMeterLut()
        {
            if (UpdatePreparation() == false)
                return false;

            // These resets come after UpdatePreparation because preparation overwrites
            // _actualOperation and, through StopUpdateProcess, the state.
            _operationCtr = 0;
            _actualOperation = "";
            ErrorMessage = "";
            // StartInitial replaces the UpdateFailed state left by the StopUpdateProcess = false
            // call inside UpdatePreparation.
            _lutUpdateState = Consts.LutUpdateState.StartInitial;
            _lutBackupUpdateState = Consts.LutUpdateState.Idle;
            // Runs one state-machine step per pass. The loop ends when a step reaches Idle or when
            // StopUpdateProcess is set, and UpdateFailed sets it.
            while (_lutUpdateState != Consts.LutUpdateState.Idle && !StopUpdateProcess)
            {
                LutUpdateStateMachine();
            }
            // ExitPreparation turns the true into false whenever StopUpdateProcess is set, so a
            // failed update returns false.
            return ExitPreparation(true);
        }
        /// <summary>
        /// Only prepares the meter session and restores it. The result is true when the meter logs
        /// on and no stop request is pending.
        /// </summary>
        public bool VerifyLutFile()
        {
            if (UpdatePreparation() == false)
                return false;

            return ExitPreparation(true);
        }
        public void ResetAll()
        {
            LutFile = null;
            // This runs before the state assignment because the setter moves the state to
            // UpdateFailed; the next lines then return it to Idle.
            StopUpdateProcess = false;
            _updateProcedureRetryCtr = 0;
            _lutUpdateState = Consts.LutUpdateState.Idle;
            _lutBackupUpdateState = Consts.LutUpdateState.Idle;
            _actualOperation = "";
            _operationCtr = 0;

            ReestablishMeterFileSystem();
            // ReestablishMeterFileSystem ends with a new login, so this closes that session again.
            _genesisMeter?.Logout();
        }
        public bool UpdatePreparation()
        {
            _actualOperation = "Update preparation";
            _lutUpdateState = Consts.LutUpdateState.Idle;

            // Each preparation creates a new MeterFile bound to the current meter, and the update
            // steps use it for catalog, write and verify calls.
            _meterFile = new MeterFile(_genesisMeter);

            // Catch progress updates
            if (_meterFile != null)
                _meterFile.OnProcessUpdate += ProcessUpdate_Event;

            _genesisMeter?.ReLogin();

            _genesisMeter?.SetProcessState(DisplayCodes.PingRF);

            // The meter is checked only after the login attempt. On failure no registers are read
            // or written and false is returned.
            if (_genesisMeter == null || _genesisMeter.IsLoggedOn == false)
                return false;

            // Set timeout for write/read file operations (LUT file)
            _meterFile.SetDefaultFileWriteTimeout();

            // Accommodate for differences in register values before LUT file update and after update
            _registersAfterUpdate = new Dictionary<string, byte[]>();
            // For each temporary register, the current value is read and saved for restoring, then
            // the temporary value is written. For example, the current SampleRate is stored in
            // _registersAfterUpdate and then 0x01 is written.
            foreach (var register in _registersBeforeUpdate)
            {
                byte[] response = _genesisMeter.ReadRegister(register.Key, null, 4);
                _registersAfterUpdate.Add(register.Key, response);
                _genesisMeter.WriteRegister(register.Key, register.Value, true, false, 4);
            }

            // Clears any earlier stop request before the update starts.
            StopUpdateProcess = false;
            return true;
        }
        public bool ExitPreparation(bool returnValue)
        {
            // Stop catching progress updates
            if (_meterFile != null)
                _meterFile.OnProcessUpdate -= ProcessUpdate_Event;

            // Dropping the MeterFile makes SingleFileProcessCtrPercent return 0.0 from here on.
            _meterFile = null;

            // A fresh login comes before the register restore so the writes do not depend on the
            // state left by the file operations.
            ReestablishMeterFileSystem();

            // Set back registers values after LUT update            
            foreach (var register in _registersAfterUpdate)
            {                
                // Writes back the values saved in UpdatePreparation, in the dictionary's
                // enumeration order.
                _genesisMeter.WriteRegister(register.Key, register.Value, true, false, 4);
            }
            _genesisMeter?.Logout();

            // A stop request overrides the caller's returnValue and clears the operation text.
            if (StopUpdateProcess)
            {
                _actualOperation = "";
                return false;
            }

            return returnValue;
        }
        private void LutUpdateStateMachine()
        {
            // If no transition happened since the last step, the method sleeps 1 ms and returns. A
            // state is therefore handled once each time it is entered.
            if (_lutBackupUpdateState == _lutUpdateState)
            {
                Thread.Sleep(1);
                return;
            }
            _lutBackupUpdateState = _lutUpdateState;
           
            // A successful run goes StartInitial → DownloadLutFile → UploadLutFile →
            // FinalizeLutDownload → Idle. Any failed step goes to StepFailed, then to
            // RepeatLutUpdate or UpdateFailed.
            switch (_lutUpdateState)
            {
                case Consts.LutUpdateState.Idle:
                    break;
                case Consts.LutUpdateState.StartInitial:
                    // Start of the actual update
                    _updateProcedureRetryCtr = 0;
                    // The start goes directly to downloading. EraseLutFile is handled only if the
                    // state is set to it.
                    _lutUpdateState = Consts.LutUpdateState.DownloadLutFile;
                    break;                
                case Consts.LutUpdateState.EraseLutFile:
                    // Erase of the LUT file
                    _lutUpdateState = (EraseLutFiles()) ? Consts.LutUpdateState.DownloadLutFile : Consts.LutUpdateState.StepFailed;
                    break;
                case Consts.LutUpdateState.DownloadLutFile:
                    // Download of the LUT file
                    _lutUpdateState = (DownloadLutFiles()) ? Consts.LutUpdateState.UploadLutFile : Consts.LutUpdateState.StepFailed;
                    break;
                case Consts.LutUpdateState.UploadLutFile:
                    // Upload and compare LUT file to LUT file from meter
                    _lutUpdateState = (UploadAndCompareLutFiles()) ? Consts.LutUpdateState.FinalizeLutDownload : Consts.LutUpdateState.StepFailed;
                    break;
                case Consts.LutUpdateState.FinalizeLutDownload:
                    // Finalize LUT download - set LUT CRC, update calibration
                    _lutUpdateState = (FinalizeLutDownload()) ? Consts.LutUpdateState.Idle : Consts.LutUpdateState.StepFailed;
                    break;
                case Consts.LutUpdateState.CompareLutFile:
                    break;
                case Consts.LutUpdateState.StepFailed:
                    // Try again to update and give up if already done so for maximum number of retries
                    _lutUpdateState = (_updateProcedureRetryCtr++ < UpdateProcedureRetries) ? Consts.LutUpdateState.RepeatLutUpdate : Consts.LutUpdateState.UpdateFailed;
                    break;
                case Consts.LutUpdateState.RepeatLutUpdate:
                    _lutUpdateState = Consts.LutUpdateState.DownloadLutFile; // Try the full update again                    
                    // Applies the extreme write timeout to MeterFile once the retry counter
                    // reaches IncreaseTimeoutUpdateProcedureRetries, which is 4.
                    if (_updateProcedureRetryCtr >= IncreaseTimeoutUpdateProcedureRetries)
                    {
                        // Increase timeout duration if already tried a few times
                        _meterFile?.SetExtremeFileWriteTimeout();
                    }
                    break;
                case Consts.LutUpdateState.UpdateFailed:
                    // Terminate update because of too many retries
                    StopUpdateProcess = true;
                    _lutUpdateState = Consts.LutUpdateState.Idle;
                    break;
                case Consts.LutUpdateState.LutUpdateStateListDelimiter:
                    _lutUpdateState = Consts.LutUpdateState.Idle;
                    break;
                default:
                    _lutUpdateState = Consts.LutUpdateState.Idle;
                    break;
            }
        }
        private bool ValidateLutFile()
        {
            // The format result is returned only if the CRC check and the size check below both
            // pass. ErrorMessage is set only for those two failures.
            bool returnValue = LutFile.ValidateLutFormat();

            if (LutFile.CrcError)
            {
                ErrorMessage = "CRC mismatch!"; // Show to user, delete afterwards!
                return false;
            }
            // BinData must hold exactly SizeLutFile bytes. For example, 1 extra or 1 missing byte
            // fails the check.
            if (LutFile?.BinData == null || LutFile.BinData.Count != LutFile.SizeLutFile)
            {
                ErrorMessage = "File size mismatch!"; // Show to user, delete afterwards!
                return false;
            }
            return returnValue;
        }
        // Set new LUT CRC and make backup of Calibration
        private bool FinalizeLutDownload()
        {
            bool returnValue = true;
            int retryCtr = 0;
            bool ResetFileSystem;

            if ((LutFile == null) || _genesisMeter == null || _meterFile == null)
                return false;

            // Uses a longer register response timeout for these writes. The default is restored
            // after the loop, on success and on failure.
            _genesisMeter.TransmitProtocol.SetResponseTimeout(5000);
            do
            {
                // Skipped on the first pass because returnValue starts as true. It runs only when
                // a failed pass is repeated.
                if (returnValue == false)
                {
                    // For the case that write failed after power cycle the system must be reestablished
                    ReestablishMeterFileSystem();
                }

                // Write Lut CRC to meter
                _actualOperation = "Write Lut CRC to meter";
                _operationCtr++;
                // Writes the loaded file's CRC, cast to uint, into the LookupFileCrc register. A
                // failed write skips the rest of the pass.
                returnValue = _genesisMeter.WriteRegister(Register.Genesisflow.LookupFileCrc, (uint) LutFile.FileCrc, true, false, 4);

                if (!returnValue)
                {
                    ErrorMessage = "Meter LUT CRC could not be set!";
                    OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(ErrorMessage));
                    _operationCtr--;
                }
                else
                {
                    _operationCtr++;

                    _actualOperation = "Write meter size";
                    if (!returnValue)
                    {
                        ErrorMessage = "Meter size could not be set!";
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(ErrorMessage));
                        _operationCtr--;
                    }
                    else
                    {
                        _operationCtr++;

                        // Store new calibration in calibration backup
                        _actualOperation = "Store calibration to meter";
                        // Writing 1 to StoreCalibration runs only after the CRC write succeeded.
                        returnValue = _genesisMeter.WriteRegister(Register.Genesisflow.StoreCalibration, 1, true, false, 4);
                        if (!returnValue)
                        {
                            ErrorMessage = "Meter store calibration failed!";
                            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(ErrorMessage));
                            _operationCtr--;
                        }
                        else
                        {
                            // Read back LUT CRC from meter to check if the correct CRC has been set to the meter
                            _genesisMeter.CheckRegionSizeLutCrc();
                            // X4 gives upper-case hex padded to at least four digits. For example,
                            // FileCrc 0x2F becomes "0x002F".
                            string loadedHexCrc = $"0x{LutFile.FileCrc:X4}";
                            // CheckRegionSizeLutCrc refreshes LutCrc. The string comparison is
                            // exact, so the meter's value must match this "0x" plus upper-case
                            // form.
                            if (!_genesisMeter.LutCrc.Equals(loadedHexCrc))
                            {
                                ErrorMessage = "Meter LUT CRC could not be set!";
                                OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(ErrorMessage));
                                _operationCtr--;
                                returnValue = false;
                            }
                            else
                                OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs($"Read back and validated LUT CRC {_genesisMeter.LutCrc}"));
                        }
                    }                        
                }

                // RegisterWriteRetries is 0, so retryCtr++ < 0 is always false and the body runs
                // once.
                ResetFileSystem = !returnValue && retryCtr++ < RegisterWriteRetries;
            } while (ResetFileSystem && !StopUpdateProcess);
            _genesisMeter.TransmitProtocol.SetDefaultResponseTimeout();
            // Success also requires that no stop request arrived during the writes.
            return returnValue && !StopUpdateProcess;
        }
        private bool ListMeterFilesDrive1()
        {
            // Re login is needed for catalog operation
            ReestablishMeterFileSystem();

            // The list is created on first use and cleared on every call. A failed catalog read
            // therefore leaves it empty.
            if (_meterFilesDrive1 == null)
            {
                _meterFilesDrive1 = new List<string>();
            }
            _meterFilesDrive1.Clear();

            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs("List meter files drive 1"));
            List<string> catalogFileList;
            // Reads the catalog of drive "1\" with a "*" pattern. EraseLutFiles matches the
            // entries against names in the "1\mettbl" form, so only entries in exactly that form
            // get erased.
            if (_meterFile.ReadMeterFileCatalog(out catalogFileList, "1\\", "*") == false)
                return false;

            _meterFilesDrive1.AddRange(catalogFileList);

            foreach (var meterFile in _meterFilesDrive1)
            {
                OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(meterFile));
            }
            return true;
        }
        private bool EraseFile(string fileDriveName)
        {
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs($"Erasing {fileDriveName}"));            

            // The result comes only from UnlockEraseWriteMeterFile. The return value of the
            // following EraseMeterFile call is ignored.
            return NaiveErase();

            bool NaiveErase()
            {
                // Naive approach: Erase file directly
                var returnValue = _meterFile.UnlockEraseWriteMeterFile(fileDriveName);
                _meterFile.EraseMeterFile(fileDriveName);
                return returnValue;
            }
        }
        public bool EraseLutFiles()
        {
            int retryCtr = 0;
            if (LutFile == null)
                return false;

            // Uses a longer response timeout for catalog and erase work, and restores the default
            // before returning.
            _genesisMeter.TransmitProtocol.SetResponseTimeout(10000);

            bool errorInOperation;
            bool TryEraseAgain;
            do
            {
                errorInOperation = true;
                string[] filesToErase =
                {
                    "1\\mettbl",
                    "1\\mettbl_b"
                };
                _actualOperation = "Catalogue installed meter files drive 1";
                _operationCtr++;
                if (ListMeterFilesDrive1())
                {
                    foreach (var file in filesToErase)
                    {
                        // Files missing from the catalog are skipped and count neither as errors
                        // nor as operations.
                        if (!_meterFilesDrive1.Contains(file))
                            continue;

                        _operationCtr++;
                        _actualOperation = $"Erase {file}";
                        if (EraseFile(file))
                        {
                            ErrorMessage = "";
                        }
                        else
                        {
                            ErrorMessage = $"LUT file {file} not erased!";
                            errorInOperation = false;
                            _operationCtr--;
                        }
                    }
                }

                // After a failure the meter session is re-established before the possible second
                // pass.
                if (!errorInOperation)
                {
                    ReestablishMeterFileSystem();
                }

                // errorInOperation is true while every erase of this pass has succeeded, and false
                // means a failure. With FileWriteRetries = 1 the loop runs at most twice.
                TryEraseAgain = !errorInOperation && retryCtr++ < FileWriteRetries;

            } while (TryEraseAgain && !StopUpdateProcess);

            _genesisMeter.TransmitProtocol.SetDefaultResponseTimeout();
            return !StopUpdateProcess && errorInOperation;
        }

        private bool DownloadLutFiles()
        {
            int retryCtr = 0;
            if (LutFile == null)
                return false;
            // Set response timeout to meter lower since bytes begin written to memory after ack only
            _genesisMeter.TransmitProtocol.SetResponseTimeout(1000);

            // errorInOperation starts each pass as true and becomes false on any failed write,
            // with the same inverted meaning as in EraseLutFiles.
            bool errorInOperation;
            bool TryDownloadLutFilesAgain;
            do
            {
                errorInOperation = true;
                string[] filesToOverwrite =
                {
                    "1\\mettbl",
                    "1\\mettbl_b"
                };
                foreach (var file in filesToOverwrite)
                {
                    _operationCtr++;
                    _actualOperation = $"Write {file}";
                    // Each file gets a fresh login. UnlockEraseWriteMeterFile then prepares the
                    // file, and its result is ignored, so only WriteMeterFile decides success.
                    ReestablishMeterFileSystem();
                    _meterFile.UnlockEraseWriteMeterFile(file);
                    string message = $"{file} successfully written";
                    // Both files receive the same bytes. ToArray copies BinData on every write.
                    if (_meterFile.WriteMeterFile(file, LutFile.BinData.ToArray(), 0))
                    {
                        ErrorMessage = "";
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(message));
                    }
                    else
                    {
                        message = $"Writing of {file} failed!";
                        ErrorMessage = message;
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(message));
                        errorInOperation = false;
                        _operationCtr--;
                    }
                }
                // This counts once per pass whether or not a write failed.
                _operationCtr++;
                if (!errorInOperation)
                {
                    ReestablishMeterFileSystem();
                }
                // A second pass rewrites both files, including one that succeeded in the first
                // pass.
                TryDownloadLutFilesAgain = !errorInOperation && retryCtr++ < FileWriteRetries;
            } while (TryDownloadLutFilesAgain && !StopUpdateProcess);
            
            _genesisMeter.TransmitProtocol.SetDefaultResponseTimeout();
            return !StopUpdateProcess && errorInOperation;
        }

        private bool UploadAndCompareLutFiles()
        {
            int retryCtr = 0;
            if (LutFile == null)
                return false;
            // Set response timeout to meter lower since bytes begin written to memory after ack only
            _genesisMeter.TransmitProtocol.SetResponseTimeout(1000);

            bool errorInOperation;
            bool TryCompareLutFilesAgain;
            do
            {
                errorInOperation = true;
                string[] filesToVerify =
                {
                    "1\\mettbl",
                    "1\\mettbl_b"
                };

                foreach (var file in filesToVerify)
                {
                    _operationCtr++;
                    _actualOperation = $"Read {file}";
                    ReestablishMeterFileSystem();
                    // Each meter file is read back and checked against the loaded bytes. A
                    // mismatch in either file fails the pass and leads to StepFailed in the state
                    // machine.
                    if (_meterFile.VerifyMeterFile(file, LutFile.BinData.ToArray()) == false)
                    {
                        ErrorMessage = $"Meter LUT file is unequal to downloaded {file}!";
                        errorInOperation = false;
                        _operationCtr--;
                    }
                    else
                    {
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs($"LUT file {file} of meter successfully compared!"));
                    }
                }
                if (!errorInOperation)
                {
                    ReestablishMeterFileSystem();
                }
                // At most two passes, as in DownloadLutFiles. A retry re-verifies both files.
                TryCompareLutFilesAgain = !errorInOperation && retryCtr++ < FileWriteRetries;
            } while (TryCompareLutFilesAgain && !StopUpdateProcess);
            
            _genesisMeter.TransmitProtocol.SetDefaultResponseTimeout();
            return !StopUpdateProcess && errorInOperation;
        }

        /// <summary>
        /// Loading the LUT file onto LutFile.BinData. Then, validate the format, which checks the size and the CRC.
        /// </summary>
        public bool LoadLutFile(string filePathName)
        {
            if (File.Exists(filePathName) == false)
            {
                // A missing path returns false and keeps any LutFile loaded earlier.
                return false;
            }

            LutFile = null;
            LutFile = new MeterLutFile(filePathName);

            // Read LUT file            
            LutFile.BinData = new List<byte>(File.ReadAllBytes(filePathName));

            return ValidateLutFile();
        }
        /// <summary>
        /// Load a LUT file from a stream. Used by GenBox when loading LUT via FAS online. The data comes is a memory stream read from a file temporarily downloaded.
        /// </summary>
        public bool LoadLutFromStream(string name, List<byte> streamData)
        {            
            LutFile = null;
            // BinData receives the caller's list itself rather than a copy, so later changes to
            // streamData also change the bytes that are validated and written.
            LutFile = new MeterLutFile(name)
            {
                BinData = streamData,
            };

            return ValidateLutFile();
        }
    }
}
