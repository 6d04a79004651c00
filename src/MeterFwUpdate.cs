/*
 * Runs an over-the-air firmware update of a water meter. Application images are loaded from a
 * folder, a dictionary or a list and checked by their header. They are compared with the apps the
 * meter reports, split into chunks and written into meter files. An upgrade control file then
 * lists the apps to install or erase, and a register write starts the upgrade. UpdateMeterFw runs
 * UpdatePreparation, then a state machine that steps from erasing a test file through
 * partitioning, downloading chunks, building and writing the control file and triggering, with
 * retries and longer timeouts, and finally ExitPreparation; the Manual methods run single stages
 * between the same preparation and exit. These stages share a queue of remaining chunks, lists of
 * succeeded and failed chunks and remembered per-app results, so a retry resends only what is
 * still queued and a later comparison keeps a pushed app's status for the same board.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Logic.ProductionToProductMapper;
using Newtonsoft.Json;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications.Const;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore.Consts;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Utils.Crc16Ccitt;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    /// <summary>
    /// Holds one meter and one set of loaded images at a time; AssignGenesis swaps the meter and
    /// clears the chunk lists, while Dispose clears every list and detaches from the current meter
    /// file.
    /// </summary>
    public class MeterFwUpdate : IProcessState
    {
        /// <summary>
        /// Raised for each progress report of the current MeterFile, carrying this object's view of
        /// the progress rather than the inner one.
        /// </summary>
        public event EventHandler<ProcessExecEventArgs> OnProcessUpdate;

        public int? CoreRevisionMinimum { get; private set; }
        public int? CoreRevisionMaximum { get; private set; }

        /// <summary>
        /// Forwards progress from the current MeterFile. The state text, this object's overall
        /// percent and the current operation are taken from here, and only the last argument comes
        /// from the inner event.
        /// </summary>
        public virtual void ProcessUpdate_Event(object sender, ProcessExecEventArgs e)
        {
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(GetFwUpdateStateOperation(), OverallProcessCtrPercent, _actualOperation, e.OverallProcessPercent));
        }

        /// <summary>
        /// Overall progress over all chunks of the current pass, not of a single file.
        /// </summary>
        public double OverallProcessCtrPercent
        {
            get
            {
                var meterOperationProcessCtr = _meterFile?.ProcessedBytesCtr ?? 0;
                // Adds the bytes counted by the meter file to the bytes this object has finished
                // and scales by the total queued; for example 1024 plus 2048 of 8192 gives 37.5. A
                // total of zero divides by 1, so the result is 0 rather than a division error.
                return 100.0 * (meterOperationProcessCtr + _processedBytesCtr) / (_overallBytesCtr > 0 ? _overallBytesCtr : 1);
            }
        }
        /// <summary>
        /// Zero when no meter file exists, which is the case outside a preparation and exit pair.
        /// </summary>
        public double SingleFileProcessCtrPercent => _meterFile?.ProcessCtrPercent ?? 0;
        /// <summary>
        /// Chunk size in bytes used by PartitionFileApp; it must stay above zero because it is a
        /// divisor there.
        /// </summary>
        public int MaxPartialFileDataSize = 2048;
        /// <summary>
        /// Used by UpdatePreparation as the initial progress total, so each register write made
        /// there counts as one sixth.
        /// </summary>
        public const int MinAppsRequiredForOperation = 6;
        /// <summary>
        /// App id whose version bytes go through a separate version builder and are compared as two
        /// hex bytes against the package description.
        /// </summary>
        public const byte FlexnetVersionAppId = 0x18;
        private const string StrConfigMeterFileName = @"0\config";
        /// <summary>
        /// Meter file that DownloadUpgradeCtrlFile writes the install and erase list into.
        /// </summary>
        public const string StrUpgradeCtrlFileName = @"1\upgrade";
        /// <summary>
        /// Suffix after a two-digit hex app id in the control file that marks the app for erasure.
        /// </summary>
        private const string StrEraseAppCtrlFilePost = "*\r";
        /// <summary>
        /// Suffix after a two-digit hex app id in the control file that marks the app for
        /// installation.
        /// </summary>
        public const string StrInstallAppCtrlFilePost = ":\r";
        /// <summary>
        /// Prefix of each app's meter file; CheckFileApp appends the app id as two hex digits.
        /// </summary>
        private const string StrUpgradeAppPartialFileName = @"1\upg";
        /// <summary>
        /// Text that the first four bytes of every valid image must spell when read as UTF-8.
        /// </summary>
        public const string StrFileAppStartId = "APP>";
        /// <summary>
        /// Byte offset of the little-endian CRC, which occupies this byte and the next.
        /// </summary>
        public const int FileAppCrcIndex = 4;
        /// <summary>
        /// Byte offset of the two version bytes; the byte after it is passed to the version
        /// builders first.
        /// </summary>
        public const int FileAppVersionIndex = 6;
        /// <summary>
        /// Byte offset of the app id; an image must be longer than this to count as valid.
        /// </summary>
        public const int FileAppAppIdIndex = 40;
        private const string StrPackageFileAppId = "Id";
        private const string StrPackageFileAppCrc = "CRC";
        private const string StrPackageFileAppCrc16 = "CRC16";
        private const string StrPackageFileAppCrc32 = "CRC32";
        private const string StrPackageFileAppVersion = "version";
        private const string StrFileAppExtensionFilter = "*.bin";
        /// <summary>
        /// ExtractVersionFromString combines the two numbers as major times this plus minor.
        /// </summary>
        private const int MajorMultiply = 100;
        /// <summary>
        /// Extra write attempts per chunk and per control file; with zero each is written once, and
        /// a failure is left to the state machine's retries.
        /// </summary>
        private const int FileWriteRetries = 0;
        private const int TriggerWriteRetries = 2;
        /// <summary>
        /// StepFailed allows this many repeats of the build, download and trigger cycle before
        /// giving up.
        /// </summary>
        private const int UpdateProcedureRetries = 5;
        /// <summary>
        /// Once the retry counter reaches this value, repeats use the meter file's extreme write
        /// timeout.
        /// </summary>
        private const int IncreaseTimeoutUpdateProcedureRetries = 4;
        /// <summary>
        /// When the counter equals this value at a failure, the queue of remaining chunks is
        /// dropped so the next pass resends every app whole.
        /// </summary>
        private const int RetryEntireFileAfterFailedPartialRetries = 3;
        /// <summary>
        /// Counts failed steps in one UpdateMeterFw run; shown in the state text while above zero.
        /// </summary>
        private int _updateProcedureRetryCtr;
        private string _strCoreRevisionMinimum;
        private string _strCoreRevisionMaximum;
        private const string StrCoreRevisionMinId = "Minimum supported core revision: ";
        private const string StrCoreRevisionMaxId = "Maximum supported core revision: ";
        private const string StrCoreRevisionCordonelId = "Cordonel ";
        /// <summary>
        /// Images loaded by one of the LoadFileApps overloads; ValidateLoadedFiles sets each
        /// image's AppId, version, CRC and IsValid from its bytes.
        /// </summary>
        public readonly List<FileApplications> FileApps = new List<FileApplications>();
        /// <summary>
        /// Queue of chunks still to be written. BuildFileApps fills it only while it is empty, and
        /// DownloadFileApps removes the chunks that succeeded.
        /// </summary>
        private readonly List<FileApplications> _remainingFileAppsParts = new List<FileApplications>();
        /// <summary>
        /// Outcome of the last DownloadFileApps pass; the succeeded and failed lists are cleared at
        /// its start, by ValidateLoadedFiles and by AssignGenesis.
        /// </summary>
        private readonly List<FileApplications> _succeededFileAppsParts = new List<FileApplications>();
        private readonly List<FileApplications> _failedFileAppsParts = new List<FileApplications>();
        /// <summary>
        /// One remembered record per app id from the last download, holding the image's version and
        /// CRC and the outcome; CheckDownloadedMeterApps uses it to keep statuses that a plain
        /// comparison of meter and image would lose.
        /// </summary>
        private readonly List<MeterApplications> _updatedMeterApps = new List<MeterApplications>();
        private IGenesisMeter _genesisMeter;
        private string _pcbId;
        /// <summary>
        /// Set to _pcbId after each download, so remembered records apply only while the same board
        /// is assigned.
        /// </summary>
        private string _backupPcbId = "";
        private MeterFile _meterFile;
        private string _actualOperation;
        private FwUpdateState _fwUpdateState;
        /// <summary>
        /// State last handled by FwUpdateStateMachine; a step runs only when the current state
        /// differs from it.
        /// </summary>
        private FwUpdateState _fwBackupUpdateState;
        private int _processedBytesCtr;
        /// <summary>
        /// Sum of the chunk sizes queued for the current pass, or six during preparation; it is the
        /// denominator of OverallProcessCtrPercent.
        /// </summary>
        private int _overallBytesCtr;
        /// <summary>
        /// Text of the upgrade control file; empty means it has not been built yet.
        /// </summary>
        private string _upgradeCtrlFile;
        private string _packageDescriptionFile;
        private bool _stopUpdateProcess;
        /// <summary>
        /// Number of chunks tried in the current pass, shown as the first half of the part counter
        /// in the state text.
        /// </summary>
        private int _actualUpdateFileCtr;
        /// <summary>
        /// SingleFilePartsRetryEnable and ConsecutiveFilePartsRetryEnable decide in
        /// DownloadFileApps how far an app continues after a failed chunk and whether its written
        /// chunks stay done; with both off every retry re-partitions all apps.
        /// </summary>
        public bool SingleFilePartsRetryEnable = true;
        public bool StoreConfigEnable = true;
        /// <summary>
        /// When set, UpdatePreparation writes 0xFF to the metrology upgrade permission register
        /// before the other registers.
        /// </summary>
        public bool UpdateGenesisFlowEnable = false;
        public bool ConsecutiveFilePartsRetryEnable = false;
        /// <summary>
        /// Register values written before an update, added by the constructor only for installed
        /// apps; UpdatePreparation first saves the meter's current value of each into
        /// _registersAfterUpdate.
        /// </summary>
        private readonly Dictionary<string, byte[]> _registersBeforeUpdate = new Dictionary<string, byte[]>();
        /// <summary>
        /// Values read during preparation and written back by DownloadUpgradeCtrlFile before the
        /// trigger; each UpdatePreparation replaces it with a fresh dictionary.
        /// </summary>
        private Dictionary<string, byte[]> _registersAfterUpdate = new Dictionary<string, byte[]>();

        public MeterFwUpdate(IGenesisMeter genesisMeter, bool updateGenesisFlowEnable = false)
        {
            // A null meter returns at once, leaving no meter assigned and no register values
            // queued.
            if (genesisMeter == null) return;
            UpdateGenesisFlowEnable = updateGenesisFlowEnable;
            AssignGenesis(genesisMeter);

            //Some of the above application changes settings, this avoids overwriting user configurations
            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "GENESISFLOW" && f.IsInstalled)) 
            {
                // Register writes are queued only for apps the meter reports as installed; each
                // key can be added once, since Dictionary.Add throws on a duplicate.
                _registersBeforeUpdate.Add(Register.Genesisflow.LedMode, new byte[] { 0x00 });
                _registersBeforeUpdate.Add(Register.Genesisflow.SampleRate, new byte[] { 0x01 });
            }

            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "METROLOGYASST" && f.IsInstalled)) 
                _registersBeforeUpdate.Add(Register.Metrologyasst.PulseMode, new byte[] { 0x00 });

            if (genesisMeter.MeterAppListVersion.Any(f => f.AppName == "SENSUSRADIO" && f.IsInstalled)) 
                _registersBeforeUpdate.Add(Register.Sensusradio.WakeupInterval, new byte[] { 0x06 });
        }

        /// <summary>
        /// Binds a meter and resets the per-run state. FileApps, the remembered records and
        /// _backupPcbId are kept, so CheckDownloadedMeterApps still matches when the same board is
        /// assigned again.
        /// </summary>
        public void AssignGenesis(IGenesisMeter genesisMeter)
        {
            _genesisMeter = genesisMeter;
            _actualOperation = "";
            _upgradeCtrlFile = "";
            _fwUpdateState = FwUpdateState.Idle;
            _pcbId = _genesisMeter != null ? _genesisMeter.PcbId : null;
            _remainingFileAppsParts.Clear();
            _succeededFileAppsParts.Clear();
            _failedFileAppsParts.Clear();
        }

        /// <summary>
        /// Clears all lists and unsubscribes from the meter file; the meter itself stays assigned.
        /// </summary>
        public void Dispose()
        {
            _remainingFileAppsParts.Clear();
            _succeededFileAppsParts.Clear();
            _failedFileAppsParts.Clear();
            _updatedMeterApps.Clear();
            FileApps.Clear();

            if (_meterFile == null) return;
            _meterFile.OnProcessUpdate -= ProcessUpdate_Event;
            _meterFile = null;
        }

        /// <summary>
        /// Runs the per-app comparison for every app the meter reports; with updateDisplayCode it
        /// then sets the meter's display code to show whether all apps ended as Ok or Unavailable.
        /// </summary>
        public void CompareAllMeterAndFileApps(bool updateDisplayCode = false)
        {
            if (_genesisMeter == null || FileApps == null) return;

            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                CompareMeterAppWithFileApp(meterApp);
            }
            if (updateDisplayCode)
            {
                // The method logs out only when no session was open before.
                var wasLoggedOn = _genesisMeter.IsLoggedOn;
                _genesisMeter.ReLogin();
                // Any other status, such as OkAfterPush or one that needs an update, selects the
                // second display code.
                var isOK = _genesisMeter.MeterAppListVersion.All(meterApp =>
                    meterApp.Status == MeterAppState.Ok || meterApp.Status == MeterAppState.Unavailable);

                _genesisMeter.SetProcessState(
                    isOK ? DisplayCodes.GreenMaxVisible : DisplayCodes.GreenMinEnergizedBlackMax, false);
                if (!wasLoggedOn) _genesisMeter.Logout();
            }
        }

        /// <summary>
        /// Sets Status and the Update or Erase flag of one meter app from the first loaded image
        /// with the same AppId.
        /// </summary>
        public void CompareMeterAppWithFileApp(MeterApplications meterApp)
        {
            meterApp.Update = false;
            meterApp.Erase = false;
            // Both flags are cleared first, and with no images loaded the status is left as it
            // was.
            if (FileApps.Count == 0) return;

            // An app already marked as upgrade-initialized keeps that status while an image for it
            // exists; otherwise it becomes Unavailable.
            if (meterApp.Status == MeterAppState.FwUpgradeInitialized)
            {
                if (FileApps.Any(x => x.AppId == meterApp.AppId)) return;
                meterApp.Status = MeterAppState.Unavailable;
                return;
            }
            foreach (var fileApp in FileApps)
            {
                if (meterApp.AppId != fileApp.AppId) continue;
                // An invalid image ends the comparison with InvalidFw and no flag set.
                if (!fileApp.IsValid)
                {
                    meterApp.Status = MeterAppState.InvalidFw;
                    return;
                }

                if (meterApp.IsInstalled)
                {
                    // Matching version text and CRC means the installed app is current.
                    if (meterApp.StrVersion == fileApp.StrVersion && meterApp.Crc == fileApp.Crc)
                    {
                        meterApp.Status = MeterAppState.Ok;
                        return;
                    }

                    // When remembered results from the last download to this board exist, they
                    // decide the status instead.
                    if (CheckDownloadedMeterApps(meterApp)) return;

                    // A version difference takes precedence over a CRC difference; a differing
                    // version with an equal CRC still gives WrongVersion.
                    if (meterApp.StrVersion != fileApp.StrVersion)
                    {
                        meterApp.Status = MeterAppState.WrongVersion;
                        meterApp.Update = true;
                        return;
                    }

                    if (meterApp.Crc == fileApp.Crc) return;
                    // The same version text with a different CRC also needs an update.
                    meterApp.Status = MeterAppState.UnknownCrc;
                    meterApp.Update = true;
                    return;
                }

                //is pushed
                if (CheckDownloadedMeterApps(meterApp)) return;

                // An app that is not installed and has no remembered result must be pushed.
                meterApp.Status = MeterAppState.NeedsPush;
                meterApp.Update = true;
                return;
            }
            // No image has this AppId: an installed app is flagged for erasure, and an app that is
            // not installed is just Unavailable.
            if (meterApp.IsInstalled)
            {
                meterApp.Status = MeterAppState.GhostApp;
                meterApp.Erase = true;
            }
            else
                meterApp.Status = MeterAppState.Unavailable;
        }

        /// <summary>
        /// Returns true, after overwriting the status from the remembered record, when such a
        /// record exists for this app and the last download went to the board now assigned; false
        /// lets the caller continue its own comparison.
        /// </summary>
        public bool CheckDownloadedMeterApps(MeterApplications meterApp)
        {
            if (_pcbId != _backupPcbId) return false;

            foreach (var fileApp in FileApps)
            {
                if (meterApp.AppId != fileApp.AppId) continue;
                // Without a remembered record the next image is tried, so an app with no record
                // returns false at the end.
                if (!_updatedMeterApps.Any(f => f.AppId == meterApp.AppId)) continue;
                foreach (var updatedMeterApp in _updatedMeterApps)
                {
                    if (fileApp.AppId != updatedMeterApp.AppId) continue;
                    // The remembered outcome applies only while the loaded image still has the
                    // version and CRC it had at download time; a failed initialization keeps
                    // Update set so the app is sent again.
                    if (fileApp.StrVersion == updatedMeterApp.StrVersion && fileApp.Version == updatedMeterApp.Version &&
                        fileApp.Crc == updatedMeterApp.Crc)
                    {
                        meterApp.Status = updatedMeterApp.Status;
                        if (meterApp.Status == MeterAppState.FwUpgradeInitializationFailed) meterApp.Update = true;
                    }
                    else if (meterApp.IsInstalled)
                    {
                        // The image changed since the download, so the app is treated as outdated
                        // if installed and as needing a push otherwise.
                        meterApp.Status = MeterAppState.WrongVersion;
                        meterApp.Update = true;
                    }
                    else
                    {
                        meterApp.Status = MeterAppState.NeedsPush;
                        meterApp.Update = true;
                    }
                }
                // Returns at the first image with this AppId, even if several are loaded.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the remembered record of each app touched by the last DownloadFileApps pass;
        /// apps without a succeeded or failed chunk keep their older record.
        /// </summary>
        private void RemindDownloadedFileApps()
        {
            if (_backupPcbId != _pcbId) return;

            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                var updatedMeterApp = new MeterApplications
                { AppId = meterApp.AppId, AppName = meterApp.AppName };
                // Any failed chunk marks the whole app as failed and not installed, even when
                // other chunks of it succeeded.
                if (_failedFileAppsParts.Any(f => f.AppId == meterApp.AppId))
                {
                    foreach (var fileApp in FileApps)
                    {
                        if (fileApp.AppId != meterApp.AppId) continue;
                        // RemoveAll before Add keeps at most one record per AppId.
                        _updatedMeterApps.RemoveAll(f => f.AppId == meterApp.AppId);
                        updatedMeterApp.Status = MeterAppState.FwUpgradeInitializationFailed;
                        updatedMeterApp.IsInstalled = false;
                        // The image's version and CRC are stored so that CheckDownloadedMeterApps
                        // can tell whether the loaded image has changed since.
                        updatedMeterApp.StrVersion = fileApp.StrVersion;
                        updatedMeterApp.Version = fileApp.Version;
                        updatedMeterApp.Crc = fileApp.Crc;
                        _updatedMeterApps.Add(updatedMeterApp);
                    }
                }
                else if (_succeededFileAppsParts.Any(f => f.AppId == meterApp.AppId))
                {
                    foreach (var fileApp in FileApps)
                    {
                        if (fileApp.AppId != meterApp.AppId) continue;
                        _updatedMeterApps.RemoveAll(f => f.AppId == meterApp.AppId);
                        updatedMeterApp.Status = MeterAppState.OkAfterPush;
                        updatedMeterApp.IsInstalled = true;
                        updatedMeterApp.StrVersion = fileApp.StrVersion;
                        updatedMeterApp.Version = fileApp.Version;
                        updatedMeterApp.Crc = fileApp.Crc;
                        _updatedMeterApps.Add(updatedMeterApp);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, which the next download or file load clears.
        /// </summary>
        public List<FileApplications> GetFailedFileApps() => _failedFileAppsParts;

        public string GetActualOperation() => _actualOperation;

        /// <summary>
        /// Builds the status text from the state name, adding the retry count and, while chunks are
        /// queued, a part counter.
        /// </summary>
        public string GetFwUpdateStateOperation()
        {
            var strOperation = FwUpdateStateInfo.GetTextFromState(_fwUpdateState);
            if (_fwUpdateState == FwUpdateState.Idle) return strOperation;
            // For example retry 2 appends the retry text followed by 2.
            strOperation += _updateProcedureRetryCtr > 0
                ? $"{Resources.StrProcessRetry}{_updateProcedureRetryCtr}"
                : "";
            // The counter reads tried/queued, so the third chunk of five queued shows 3/5; since
            // succeeded chunks leave the queue only after the pass, the total stays fixed during a
            // pass.
            if (_remainingFileAppsParts.Count > 0)
            {
                strOperation +=
                    $"{Resources.StrPartOfParts}{_actualUpdateFileCtr}/{_remainingFileAppsParts.Count}";
            }
            return strOperation;
        }

        /// <summary>
        /// Looks up a firmware package by exact version string in the package list from the
        /// service; with isForProduction only packages flagged for production qualify, otherwise
        /// any package with that version does.
        /// </summary>
        public static bool SearchProdFwInDb(string fwVersion, out int? fwPackageFileId, out string errorMsg,
            bool isForProduction = true)
        {
            errorMsg = "";
            fwPackageFileId = default;
            try
            {
                // The request uses an 8000 ms timeout.
                var strUrl = ServiceUrls.ListAllCordonelFwPackagesUrl();
                var resp = LocalWebRequest.GetRequest(strUrl, timeout: 8000, out var status);
                // A non-OK status or an empty body returns false with errorMsg left empty.
                if (status != HttpStatusCode.OK || string.IsNullOrEmpty(resp)) return false;
                var package = JsonConvert.DeserializeObject<List<Files.Fw.Package>>(resp)
                    .FirstOrDefault(p => p.Version == fwVersion && (p.IsForProduction || !isForProduction));
                if (package != null)
                {
                    fwPackageFileId = package.FileId;
                    return true;
                }
                errorMsg = $"No firmware package {fwVersion}{(isForProduction ? " released for production" : "")} found";
            }
            catch (Exception e)
            {
                // Network and JSON errors are reported through errorMsg rather than thrown.
                errorMsg = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Downloads the parts of a package file with their content and appends them to the
        /// caller's list.
        /// </summary>
        public static bool GetFwPackageFromDb(int fwPackageFileId, 
            List<Files.Fw.FilePart> fwUpdatePackageFiles, out string errorMsg)
        {
            errorMsg = "";
            // A non-positive id or a null list returns false before any request is made.
            if (fwPackageFileId <= 0 || fwUpdatePackageFiles == null) return false;

            try
            {
                var strUrl = ServiceUrls.DownloadFileParts();
                strUrl += $"{fwPackageFileId}&readContent=true";
                var resp = LocalWebRequest.GetRequest(strUrl, timeout: 8000, out var status);
                if (status == HttpStatusCode.OK && !string.IsNullOrEmpty(resp) )
                {
                    var filePart = JsonConvert.DeserializeObject<List<Files.Fw.FilePart>>(resp);
                    // The list is only appended to, so parts already in it stay.
                    fwUpdatePackageFiles.AddRange(filePart);
                    return true;
                }
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Logs out and back in; the download code calls this after each failed file write.
        /// </summary>
        public void ReestablishMeterFileSystem()
        {
            _genesisMeter?.Logout();
            _genesisMeter?.ReLogin();
        }

        /// <summary>
        /// Stop flag checked by the UpdateMeterFw loop and by the download code between chunks and
        /// write attempts.
        /// </summary>
        public bool StopUpdateProcess
        {
            get => _stopUpdateProcess;
            set
            {
                // A stop clears the queued parts; setting false keeps them for the next download.
                _stopUpdateProcess = value;
                // The flag is passed on to the current MeterFile so a write in progress can stop
                // too.
                if (_meterFile != null)
                {
                    _meterFile.StopProcess = value;
                }
                if (_stopUpdateProcess)
                {
                    // Forcing UpdateFailed here means a stop always leaves the state machine in
                    // its failure state.
                    _remainingFileAppsParts.Clear();
                    _fwUpdateState = FwUpdateState.UpdateFailed;
                }
            }
        }

        /// <summary>
        /// Full automatic update: preparation, then the state machine until it reaches Idle or a
        /// stop is requested, then cleanup.
        /// </summary>
        public bool UpdateMeterFw()
        {
            if (!UpdatePreparation()) return false;

            _fwUpdateState = FwUpdateState.StartInitial;
            // Idle as the last handled state makes the first call see a change and run
            // StartInitial.
            _fwBackupUpdateState = FwUpdateState.Idle;
            while ((_fwUpdateState != FwUpdateState.Idle) && !StopUpdateProcess)
            {
                FwUpdateStateMachine();
            }
            // True only after a successful trigger, because a final failure sets StopUpdateProcess
            // and ExitPreparation then returns false.
            return ExitPreparation(true);
        }

        /// <summary>
        /// Runs preparation and cleanup only, returning whether preparation succeeded.
        /// </summary>
        public bool ManualVerifyFiles()
        {
            if (!UpdatePreparation()) return false;
            return ExitPreparation(true);
        }

        /// <summary>
        /// Marks for installation exactly the apps whose status is OkAfterPush, so the control file
        /// lists only apps fully written in the last pass; Erase flags stay as the comparison set
        /// them.
        /// </summary>
        public bool PrepareTrigger()
        {
            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                meterApp.Update = meterApp.Status == MeterAppState.OkAfterPush;
            }
            return true;
        }

        /// <summary>
        /// Downloads the chunks still queued from an earlier pass without re-partitioning; with an
        /// empty queue nothing is written, but the results are remembered and the comparison still
        /// runs.
        /// </summary>
        public bool ManualDownloadRemainingFileAppsParts()
        {
            if (!UpdatePreparation()) return false;
            _fwUpdateState = FwUpdateState.DownloadFileApps;
            // The state is set so the status text names the download while it runs.
            var returnValue = DownloadFileApps();
            _fwUpdateState = FwUpdateState.Idle;
            return ExitPreparation(returnValue);
        }

        /// <summary>
        /// Empties the queue through ManualUpdatePreparation and partitions every app flagged
        /// Update before downloading.
        /// </summary>
        public bool ManualDownloadAllFileApps()
        {
            if (!ManualUpdatePreparation()) return false;

            _updateProcedureRetryCtr = 0;
            _fwUpdateState = FwUpdateState.BuildFileApps;
            // Because the queue was just emptied, BuildFileApps always partitions here.
            BuildFileApps();
            _fwUpdateState = FwUpdateState.DownloadFileApps;
            var returnValue = DownloadFileApps();
            _fwUpdateState = FwUpdateState.Idle;
            return ExitPreparation(returnValue);
        }

        /// <summary>
        /// Builds the control file from the current Update and Erase flags, writes it and triggers
        /// the meter, stopping at the first failing step; unlike the state machine it does not call
        /// PrepareTrigger first.
        /// </summary>
        public bool ManualTriggerUpgrade()
        {
            if (!ManualUpdatePreparation()) return false;

            _fwUpdateState = FwUpdateState.BuildUpgradeControlFile;
            var returnValue = BuildUpgradeCtrlFile();
            if (!returnValue) return ExitPreparation(false);
            _fwUpdateState = FwUpdateState.DownloadUpgradeControlFile;
            // Each step runs only after the one before it succeeded, so a failure returns through
            // ExitPreparation with false.
            returnValue &= DownloadUpgradeCtrlFile();
            if (!returnValue) return ExitPreparation(false);
            _fwUpdateState = FwUpdateState.TriggerUpgrade;
            returnValue &= TriggerUpgrade();
            _fwUpdateState = FwUpdateState.Idle;
            return ExitPreparation(returnValue);
        }

        /// <summary>
        /// Returns this object to its starting state for the current meter and images; remembered
        /// records are dropped, so the comparison relies only on what the meter reports, and the
        /// session is closed at the end.
        /// </summary>
        public void ResetAll()
        {
            _upgradeCtrlFile = "";
            _remainingFileAppsParts.Clear();
            _succeededFileAppsParts.Clear();
            _failedFileAppsParts.Clear();
            _updatedMeterApps.Clear();
            // Setting the property rather than the field also clears the stop flag of any current
            // meter file.
            StopUpdateProcess = false;
            _processedBytesCtr = 0;
            _overallBytesCtr = 0;
            _updateProcedureRetryCtr = 0;
            _fwUpdateState = FwUpdateState.Idle;
            _fwBackupUpdateState = FwUpdateState.Idle;
            _actualOperation = "";
            CompareAllMeterAndFileApps(true);
            ReestablishMeterFileSystem();
            _genesisMeter?.Logout();
        }

        /// <summary>
        /// Like UpdatePreparation but it also cycles the login and empties the control file and the
        /// chunk queue, so each manual stage starts from scratch.
        /// </summary>
        public bool ManualUpdatePreparation()
        {
            if (!UpdatePreparation()) return false;
            ReestablishMeterFileSystem();
            _upgradeCtrlFile = "";
            _remainingFileAppsParts.Clear();
            return true;
        }

        /// <summary>
        /// Creates a fresh MeterFile subscribed to progress, logs in, optionally stores the meter
        /// configuration, signals the process on the display, and saves and overrides the registers
        /// queued by the constructor. It returns false when the meter is missing, the configuration
        /// store fails or the session is not logged on; a true result must be followed by
        /// ExitPreparation to unsubscribe and log out.
        /// </summary>
        public bool UpdatePreparation()
        {
            StopUpdateProcess = false;
            _actualOperation = Resources.StrFwUpdateStatePrepareUpdate;
            _fwUpdateState = FwUpdateState.PrepareUpdate;
            _processedBytesCtr = 0;
            // Progress during preparation counts register writes against a total of six; two
            // writes with no bytes counted by the meter file give about 33 percent.
            _overallBytesCtr = MinAppsRequiredForOperation;
            _updateProcedureRetryCtr = 0;
            _meterFile = new MeterFile(_genesisMeter);
            if (_meterFile != null)
            {
                _meterFile.OnProcessUpdate += ProcessUpdate_Event;
            }

            // The login comes first because the configuration store and register access need an
            // open session.
            _genesisMeter?.ReLogin();
            if (StoreConfigEnable)
            {
                _actualOperation = Resources.StrStoreConfigurations;
                // The configuration is stored before any register is changed.
                if (_genesisMeter == null || !_genesisMeter.StoreAllConfigurations()) return false;
            }

            // Signals on the meter's display that an update process is running.
            _genesisMeter?.SetProcessState(DisplayCodes.GreenBlackFlash1Sec, false);

            // A failed login is detected only here, after the display code was already sent.
            if (_genesisMeter == null || !_genesisMeter.IsLoggedOn || FileApps == null ||
                _meterFile == null) return false;
            // Each preparation starts from the default write timeout; only RepeatFwUpdate raises
            // it later.
            _meterFile.SetDefaultFileWriteTimeout();
            _registersAfterUpdate = new Dictionary<string, byte[]>();

            try
            {
                if (UpdateGenesisFlowEnable)
                {
                    _genesisMeter.WriteRegister(Register.System.MetrologyUpgradePermission, new byte[] { 0xFF }, true, false );
                }
                // Each register's current value is read before the override is written so
                // DownloadUpgradeCtrlFile can restore it; an exception ends the loop, leaves later
                // registers untouched, and preparation still succeeds.
                foreach (var registerAndValue in _registersBeforeUpdate)
                {
                    _registersAfterUpdate.Add(registerAndValue.Key, _genesisMeter.ReadRegister(registerAndValue.Key));
                    _genesisMeter.WriteRegister(registerAndValue.Key, registerAndValue.Value, true);
                    _processedBytesCtr++;
                }
            }
            catch (Exception)
            {
                // ignore
            }

            // The permission value read back from the meter is stored on the meter object, whether
            // or not it was written above.
            _genesisMeter.MetrologyUpgradePermission = RegisterConverter.ByteArrayToValue<byte>(_genesisMeter.ReadRegister(Register.System.MetrologyUpgradePermission));
            return true;
        }

        /// <summary>
        /// Unsubscribes and drops the MeterFile, cycles the login and logs out.
        /// </summary>
        public bool ExitPreparation(bool returnValue)
        {
            if (_meterFile != null)
            {
                _meterFile.OnProcessUpdate -= ProcessUpdate_Event;
            }
            _meterFile = null;
            ReestablishMeterFileSystem();
            _genesisMeter?.Logout();

            // A requested stop turns any result into false and sets the operation text to waiting.
            if (!StopUpdateProcess) return returnValue;
            _actualOperation = Resources.StrWaiting;
            return false;
        }

        /// <summary>
        /// Runs one step per change of state, and each handled step sets the next state, so the
        /// UpdateMeterFw loop calls this repeatedly until Idle or a stop.
        /// </summary>
        private void FwUpdateStateMachine()
        {
            if (_fwBackupUpdateState == _fwUpdateState)
            { // didn't change anything
                // An unchanged state only yields for a millisecond, so the loop does not spin at
                // full speed.
                Thread.Sleep(1);
                return;
            }
            // Recorded before the switch so that the state set by this step counts as a change on
            // the next call.
            _fwBackupUpdateState = _fwUpdateState;
            // FwUpdateState changed
            switch (_fwUpdateState)
            {
                case FwUpdateState.Idle:
                    break;
                case FwUpdateState.StartInitial:
                    // A fresh run starts with no retries and forces the control file to be
                    // rebuilt.
                    _updateProcedureRetryCtr = 0;
                    _upgradeCtrlFile = "";
                    _fwUpdateState = FwUpdateState.EraseTstFile;
                    break;
                case FwUpdateState.EraseTstFile:
                    EraseTstFile();
                    _fwUpdateState = FwUpdateState.BuildFileApps;
                    break;
                case FwUpdateState.BuildFileApps:
                    // With both retry modes off the queue is emptied so BuildFileApps
                    // re-partitions every app; otherwise chunks left from a failed pass stay
                    // queued and BuildFileApps leaves them as they are.
                    if (!SingleFilePartsRetryEnable && !ConsecutiveFilePartsRetryEnable) _remainingFileAppsParts.Clear();
                    BuildFileApps();
                    _fwUpdateState = FwUpdateState.DownloadFileApps;
                    break;
                case FwUpdateState.DownloadFileApps:
                    // Any failed chunk sends the run to StepFailed, even when other apps were
                    // written.
                    _fwUpdateState = DownloadFileApps() ? FwUpdateState.BuildUpgradeControlFile : FwUpdateState.StepFailed;
                    break;
                case FwUpdateState.BuildUpgradeControlFile:
                    // PrepareTrigger replaces the Update flags with the download outcome before
                    // the control file is built; a control file already built in an earlier pass
                    // is reused as it is.
                    PrepareTrigger();
                    _fwUpdateState = BuildUpgradeCtrlFile() ? FwUpdateState.DownloadUpgradeControlFile : FwUpdateState.StepFailed;
                    break;
                case FwUpdateState.DownloadUpgradeControlFile:
                    _fwUpdateState = DownloadUpgradeCtrlFile() ? FwUpdateState.TriggerUpgrade : FwUpdateState.StepFailed;
                    break;
                case FwUpdateState.TriggerUpgrade:
                    // Success ends the run at Idle, which stops the loop.
                    _fwUpdateState = TriggerUpgrade() ? FwUpdateState.Idle : FwUpdateState.StepFailed;
                    break;
                case FwUpdateState.StepFailed:
                    _processedBytesCtr = 0;
                    _overallBytesCtr = 0;
                    // The check sees the counter before this failure is added: at the fourth
                    // failure it is 3, so the queue is dropped and every app is resent whole.
                    if (RetryEntireFileAfterFailedPartialRetries == _updateProcedureRetryCtr)
                    {
                        _remainingFileAppsParts.Clear();
                    }
                    // Post-increment: failures one to five see the values 0 to 4, which are below
                    // 5 and lead to a repeat; the sixth failure sees 5 and ends in UpdateFailed.
                    _fwUpdateState = _updateProcedureRetryCtr++ < UpdateProcedureRetries
                                         ? FwUpdateState.RepeatFwUpdate
                                         : FwUpdateState.UpdateFailed;
                    break;
                case FwUpdateState.RepeatFwUpdate:
                    // Progress restarts from zero for the repeated pass.
                    _processedBytesCtr = 0;
                    _overallBytesCtr = 0;
                    _fwUpdateState = FwUpdateState.BuildFileApps;
                    // After the fourth and fifth failures the counter is 4 or 5, so those repeats
                    // use the extreme write timeout.
                    if (_updateProcedureRetryCtr >= IncreaseTimeoutUpdateProcedureRetries)
                    {
                        _meterFile?.SetExtremeFileWriteTimeout();
                    }
                    break;
                case FwUpdateState.UpdateFailed:
                    _processedBytesCtr = 0;
                    _overallBytesCtr = 0;
                    // StopUpdateProcess is set before Idle because its setter forces UpdateFailed;
                    // in the reverse order the state would be left at UpdateFailed.
                    StopUpdateProcess = true;
                    _fwUpdateState = FwUpdateState.Idle;
                    break;
                case FwUpdateState.UploadFileApps:
                    break;
                case FwUpdateState.PrepareUpdate:
                    break;
                case FwUpdateState.CompareFileApps:
                    break;
                case FwUpdateState.EraseUpdateFile:
                    break;
                default:
                    // Any state without its own case falls back to Idle, which ends the loop.
                    _fwUpdateState = FwUpdateState.Idle;
                    break;
            }
        }


        /// <summary>
        /// Loads all OTA update files in the supplied folder with *.bin extension into the source array, and verifies their validity.
        /// </summary>
        /// <param name="path">The folder in which the OTA update files are placed.</param>
        /// <returns>True if all the loaded OTA update files are valid, otherwise - False.</returns>
        public bool LoadFileApps(string path)
        {
            var filePathNames = Directory.GetFiles(path, StrFileAppExtensionFilter);
            // Directory.GetFiles throws if the folder does not exist; with no .bin file the method
            // returns false and keeps the previously loaded images.
            if (filePathNames.Length == 0) return false;

            FileApps.Clear();
            foreach (var filePathName in filePathNames)
            {
                if (filePathName.Contains("_complete"))
                {
                    continue;
                }
                // The image's name is its full path, and its bytes are read completely into
                // memory.
                var fileApp = new FileApplications(filePathName)
                {
                    BinData = new List<byte>(File.ReadAllBytes(filePathName))
                };
                FileApps.Add(fileApp);
            }
            // Validation flags each image and clears all chunk lists, because queued chunks belong
            // to the previous image set.
            return ValidateLoadedFiles();
        }

        /// <summary>
        /// Reads every file of the matching release folder, except those whose path contains .json,
        /// into the caller's list, storing the file name without its folder; on an exception the
        /// parts added so far stay in the list.
        /// </summary>
        public static bool LoadFwUpdatePackage(string fwRootPath, string releaseName, 
            List<Files.Fw.FilePart> fwUpdatePackage)
        {
            if (fwUpdatePackage == null || string.IsNullOrEmpty(fwRootPath)) return false;
            try
            {
                // Fails when the root path or release name leads to no non-empty folder.
                if (!ValidateFwSubDirectory( fwRootPath, releaseName,out var filePathNames)) return false;

                foreach (var filePathName in filePathNames.Where(f => !f.Contains(".json")))
                {
                    var part = new Files.Fw.FilePart { FileName = Path.GetFileName(filePathName) };
                    part.FileContent = File.ReadAllBytes(filePathName);
                    fwUpdatePackage.Add(part);
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Finds the release folder for the static loaders and returns all of its files; false when
        /// no folder matches, the folder is empty or an exception occurs, such as a null release
        /// name.
        /// </summary>
        private static bool ValidateFwSubDirectory(string fwRootPath, string releaseName,
            out string[] filePathName)
        {
            filePathName = null;
            if (string.IsNullOrEmpty(fwRootPath)) return false;

            try
            {
                var subDirectories =Directory.GetDirectories(fwRootPath);
                // The dots are removed from the release name, and the last directory whose name
                // contains the result is used. For example "2.1" matches any folder named with
                // "21".
                var releaseFolder = releaseName.Replace(".", "");
                var fwReleaseFolder = "";
                foreach (var directory in subDirectories.Where(d => Path.GetFileName(d).Contains(releaseFolder)))
                {
                    fwReleaseFolder = directory;
                }

                if (string.IsNullOrEmpty(fwReleaseFolder)) return false;

                // Only the files directly in the folder are returned, not those in its subfolders.
                filePathName = Directory.GetFiles(fwReleaseFolder);
                if (filePathName.Length == 0) return false;

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Takes the given images as they are and re-validates them, which overwrites their AppId,
        /// version, CRC and IsValid from their bytes.
        /// </summary>
        public bool LoadFileApps(List<FileApplications> sourceFileApps)
        {
            FileApps.Clear();
            FileApps.AddRange(sourceFileApps);
            return ValidateLoadedFiles();
        }

        /// <summary>
        /// Each dictionary key becomes an image's name and each value its bytes; an empty
        /// dictionary returns false and keeps the previous images.
        /// </summary>
        public bool LoadFileApps(Dictionary<string, List<byte>> apps)
        {
            if (!apps.Any()) return false;

            FileApps.Clear();
            foreach (var fileApp in apps.Select(fileApp => new FileApplications(fileApp.Key) { BinData = fileApp.Value}))
            {
                FileApps.Add(fileApp);
            }
            return ValidateLoadedFiles();
        }

        private bool ValidateLoadedFiles()
        {
            var isValid = true;
            foreach (var fileApp in FileApps)
            {
                // Every image is checked rather than stopping at the first failure, so each
                // IsValid flag is current.
                fileApp.IsValid = CheckFileApp(fileApp);
                if (!fileApp.IsValid)
                {
                    isValid = false;
                }
            }

            // The result is true only if all images are valid, and also true for an empty list.
            _remainingFileAppsParts.Clear();
            _succeededFileAppsParts.Clear();
            _failedFileAppsParts.Clear();
            return isValid;
        }

        /// <summary>
        /// Gets the App ID of a valid downloaded OTA file.
        /// </summary>
        /// <param name="binData">The collection of the downloaded OTA file contents.</param>
        /// <returns>A byte with the App ID of the downloaded OTA file.</returns>
        public static byte GetFileAppAppId(byte[] binData)
        {
            // Reads byte 40; an array of 40 bytes or fewer throws IndexOutOfRangeException.
            return binData[FileAppAppIdIndex];
        }

        /// <summary>
        /// Gets the CRC of a valid downloaded OTA file.
        /// </summary>
        /// <param name="binData">The collection of the downloaded OTA file contents.</param>
        /// <returns>An ushort with the CRC of the downloaded OTA file. Least Significant Bit (LSB) is at lower address. Most Significant Bit (MSB) is at higher address.</returns>
        public static ushort GetFileAppCrc(byte[] binData)
        {
            // Little-endian: with 0x34 at byte 4 and 0x12 at byte 5 the result is 0x1234.
            return (ushort)(binData[FileAppCrcIndex] + (binData[FileAppCrcIndex + 1] << 8));
        }

        /// <summary>
        /// Gets the version of a valid downloaded OTA file.
        /// </summary>
        /// <param name="binData">The collection of the downloaded OTA file contents.</param>
        /// <param name="strVersion">The version of the downloaded OTA file as text.</param>
        /// <returns>The version of the downloaded OTA file.</returns>
        public static uint GetFileAppVersion(byte[] binData, out string strVersion)
        {
            // The app id selects the version builder; both builders receive byte 7 before byte 6
            // and return the numeric version through their out parameter.
            var appId = binData[FileAppAppIdIndex];
            strVersion = "0.00";
            uint version;
            if (appId == FlexnetVersionAppId)
            {
                strVersion =
                    GenesisMeter.BuildFlexnetFwVersion(out version, null, binData[FileAppVersionIndex + 1],
                        binData[FileAppVersionIndex]);
            }
            else
            {
                // Every app id other than FlexnetVersionAppId uses this builder.
                strVersion = GenesisMeter.BuildFwVersion(out version, 
                    binData[FileAppVersionIndex + 1], binData[FileAppVersionIndex]);
            }
            return version;
        }

        /// <summary>
        /// Checks a downloaded OTA file if it is valid.
        /// </summary>
        /// <param name="fileApp">The downloaded OTA file.</param>
        /// <returns>True if the downloaded OTA file is valid, otherwise - False.</returns>
        private static bool CheckFileApp(FileApplications fileApp)
        {
            // Works on a copy of the bytes.
            var binData = fileApp.BinData.ToArray();
            // An image too short to hold the header fields is invalid.
            if (binData.Length <= FileAppAppIdIndex) return false;
            // Header fields are stored before the start id is checked, so a rejected image still
            // shows the id, version and CRC read from its bytes.
            fileApp.AppId = binData[FileAppAppIdIndex];
            fileApp.Version = GetFileAppVersion(binData, out fileApp.StrVersion);
            fileApp.Crc = (ushort)(binData[FileAppCrcIndex] + (binData[FileAppCrcIndex + 1] << 8));

            // An image longer than 40 bytes always holds the four start bytes, so this read cannot
            // run past the end.
            var startId = Encoding.UTF8.GetString(binData, 0, 4);
            if (startId != StrFileAppStartId) 
            {
                return false;
            }
            fileApp.MeterFilename = StrUpgradeAppPartialFileName + $"{fileApp.AppId:X2}";
            return true;
        }

        /// <summary>
        /// Loads the OTA update file contents from each loaded file into the destination meter file system ready for app update.
        /// </summary>
        private void BuildFileApps()
        {
            // A non-empty queue means chunks from a failed pass are still pending, so nothing is
            // added; the queue is rebuilt only once it is empty.
            if (_remainingFileAppsParts.Count != 0) return;

            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                if (!meterApp.Update) continue;
                foreach (var fileApp in FileApps)
                {
                    // An image is partitioned only if it is valid and a meter app with its AppId
                    // is flagged Update.
                    if (meterApp.AppId != fileApp.AppId || !fileApp.IsValid) continue;
                    // The meter's app name is copied onto the image even when the image is skipped
                    // next, so later status texts can show it.
                    fileApp.AppName = meterApp.AppName;
                    // Apps already fully written in an earlier pass are not sent again.
                    if (meterApp.Status == MeterAppState.OkAfterPush) continue;
                    PartitionFileApp(fileApp);
                }
            }
        }

        /// <summary>
        /// Partitions the whole application to N number of applications that can be written to within the meter.
        /// </summary>
        /// <param name="fileApp">The OTA application to partition.</param>
        private void PartitionFileApp(FileApplications fileApp)
        {
            var binData = new List<byte>();
            binData.AddRange(fileApp.BinData.ToArray());
            // Worked example with 2048-byte chunks: 5000 bytes give 5000 / 2048 = 2 with a
            // remainder, so there are 3 chunks.
            var parts = binData.Count / MaxPartialFileDataSize;
            if ((binData.Count % MaxPartialFileDataSize) != 0)
            {
                parts++;
            }

            for (var i = 0; i < parts; i++)
            {
                var offset = i * MaxPartialFileDataSize;
                // The last chunk takes what is left: offsets 0, 2048 and 4096 get sizes 2048, 2048
                // and 904 for 5000 bytes; an empty image yields no chunks at all.
                var size = (offset + MaxPartialFileDataSize) > binData.Count
                   ? (binData.Count - offset)
                   : MaxPartialFileDataSize;
                // Each chunk targets the same meter file at its own offset and carries Part and
                // Parts for the status text; the image's CRC and numeric version are not copied.
                var newFileApp = new FileApplications("")
                {
                    AppName = fileApp.AppName,
                    AppId = fileApp.AppId,
                    IsValid = fileApp.IsValid,
                    StrVersion = fileApp.StrVersion,
                    MeterFilename = fileApp.MeterFilename,
                    MeterFileOffset = offset,
                    Part = i + 1,
                    Parts = parts
                };
                // The chunk holds its own copy of its byte range.
                newFileApp.BinData.AddRange(binData.GetRange(offset, size));
                _remainingFileAppsParts.Add(newFileApp);
            }
        }

        /// <summary>
        /// Erases the temporarily file created during the update preparation used to ensure read & write access.
        /// </summary>
        private void EraseTstFile()
        {
            // Unlocks and erases a fixed test file on the meter; the results of both calls are not
            // checked.
            if (_meterFile == null || _genesisMeter == null) return;
            _meterFile.UnlockEraseWriteMeterFile(@"1\tstfile");
            _meterFile.EraseMeterFile(@"1\tstfile");
        }

        /// <summary>
        /// Downloads the remaining OTA application parts to the meter with verification by ACK.
        /// </summary>
        /// <returns>True - when downloading succeeded w/o failures, False - when at least one application part failed to download.</returns>
        private bool DownloadFileApps()
        {
            var success = true;
            _processedBytesCtr = 0;
            // Progress restarts for this pass, with the sum of all queued chunk sizes as its
            // total.
            _overallBytesCtr = 0;
            _actualUpdateFileCtr = 0;
            _succeededFileAppsParts.Clear();
            _failedFileAppsParts.Clear();
            // The total is summed over the whole queue, including chunks whose app does not appear
            // in the meter's list.
            foreach (var fileApp in _remainingFileAppsParts)
            {
                _overallBytesCtr += fileApp.BinData.Count;
            }

            // Chunks are sent app by app in the meter's app order, and within an app in queue
            // order.
            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                foreach (var fileApp in _remainingFileAppsParts)
                {
                    if (meterApp.AppId != fileApp.AppId) 
                        continue;

                    _actualUpdateFileCtr++;
                    // While its chunks are written the app shows ActiveAction, and its Update flag
                    // stays cleared until the comparison at the end sets it again for apps that
                    // need it.
                    meterApp.Status = MeterAppState.ActiveAction;
                    meterApp.Update = false;
                    // UnlockEraseWriteMeterFile runs before every chunk, and the chunk is written
                    // only if it succeeds.
                    if (_meterFile.UnlockEraseWriteMeterFile(fileApp.MeterFilename) && DownloadFileAppPart(fileApp))
                    {
                        _succeededFileAppsParts.Add(fileApp);
                    }
                    else
                    {
                        // A chunk that failed, whether at the unlock or at the write, stays queued
                        // for the next pass.
                        _failedFileAppsParts.Add(fileApp);
                        success = false;
                    }

                    // The app's status follows its chunks so far: OkAfterPush once any chunk
                    // succeeded, overridden by FwUpgradeInitializationFailed once any failed.
                    if (_succeededFileAppsParts.Any(f => f.AppId == meterApp.AppId))
                    {
                        meterApp.Status = MeterAppState.OkAfterPush;
                    }
                    if (_failedFileAppsParts.Any(f => f.AppId == meterApp.AppId))
                    {
                        meterApp.Status = MeterAppState.FwUpgradeInitializationFailed;
                        // With single-part retry, a failure stops the app's remaining chunks only
                        // when the current chunk is part 1; after a later failure the app
                        // continues with its next chunks.
                        if (SingleFilePartsRetryEnable)
                        {
                            if (fileApp.Part == 1) break;
                        }
                        else
                        {
                            // Otherwise the app stops at its first failure; with consecutive retry
                            // its written chunks count as done, and without it they are dropped
                            // from the succeeded list so they stay queued.
                            if (ConsecutiveFilePartsRetryEnable) break;
                            _succeededFileAppsParts.RemoveAll(f => f.AppId == meterApp.AppId);
                            break;
                        }
                    }
                    // A stop returns at once, before succeeded chunks leave the queue and before
                    // the results are remembered.
                    if (!StopUpdateProcess) continue;
                    return false;
                }
            }
            foreach (var fileApp in _succeededFileAppsParts)
            {
                // Only succeeded chunks leave the queue, so a retry that keeps the queue resends
                // failed and unsent chunks.
                _remainingFileAppsParts.Remove(fileApp);
            }

            // The board is marked before the outcome is remembered, because
            // RemindDownloadedFileApps only runs when both ids match.
            _backupPcbId = _pcbId;
            RemindDownloadedFileApps();
            // The comparison then restores OkAfterPush and FwUpgradeInitializationFailed through
            // CheckDownloadedMeterApps and sets Update again for failed apps.
            CompareAllMeterAndFileApps(true);
            return success;
        }

        /// <summary>
        /// Downloads the OTA file to the specified file in the meter.
        /// </summary>
        /// <param name="fileAppPart">The OTA file with information and file part binary data.</param>
        /// <returns>True - when downloading succeeded, False - when downloading failed or stopped by the meter.</returns>
        private bool DownloadFileAppPart(FileApplications fileAppPart)
        {
            // With FileWriteRetries at zero there is one attempt: after a failure the condition
            // tests 0 < 0, which is false, and tryCounter becomes 1.
            var tryCounter = 0;
            bool response;
            do
            {
                // The part counter is shown only for images split into more than one chunk.
                var strParts = fileAppPart.Parts > 1 ? $"{Resources.StrPartOfParts}{fileAppPart.Part}" +
                  $"/{fileAppPart.Parts}" : "";
                var strRetries = tryCounter > 0 ? $"{Resources.StrProcessRetry}{tryCounter}" : "";
                _actualOperation = Resources.StrProcessDownload + " " + fileAppPart.AppName + strParts + strRetries;
                response = _meterFile.WriteMeterFile(
                    fileAppPart.MeterFilename, fileAppPart.BinData.ToArray(), fileAppPart.MeterFileOffset);
                if(!response)
                {
                    // A failed write is followed by a fresh login before any retry and before the
                    // state machine's next step.
                    ReestablishMeterFileSystem();
                }
            } while (!response && (tryCounter++ < FileWriteRetries) && !StopUpdateProcess);
            // A success leaves tryCounter at 0, so 0 <= 0 keeps it true; after a failure
            // tryCounter exceeds the limit and the result stays false.
            response &= (tryCounter <= FileWriteRetries);
            // Bytes are counted even for a failed chunk, so the progress total is still reached.
            _processedBytesCtr += fileAppPart.BinData.Count;
            return ((!StopUpdateProcess) && response);
        }

        /// <summary>
        /// Builds the Upgrade Control File.
        /// </summary>
        /// <returns>True - when the Upgrade Control File holds at least one entry, otherwise False.</returns>
        private bool BuildUpgradeCtrlFile()
        {
            // The control file is built once and reused on retries. The start of UpdateMeterFw,
            // ManualUpdatePreparation and ResetAll clear it.
            if (_upgradeCtrlFile != "") return true;
            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                if (meterApp.Update)
                {
                    // Example: app 0x0A flagged Update and installed app 0x1F flagged Erase give
                    // the text 0A:\r1F*\r in the order of the meter's app list; Update takes
                    // precedence over Erase for the same app.
                    _upgradeCtrlFile += $"{meterApp.AppId:X2}" + StrInstallAppCtrlFilePost;
                }
                else if (meterApp.Erase && meterApp.IsInstalled)
                {
                    _upgradeCtrlFile += $"{meterApp.AppId:X2}" + StrEraseAppCtrlFilePost;
                }
            }
            return _upgradeCtrlFile != "";
        }

        /// <summary>
        /// Downloads the Upgrade Control File.
        /// </summary>
        /// <returns>True - when downloading succeeded, False - when downloading failed or stopped by the meter.</returns>
        private bool DownloadUpgradeCtrlFile()
        {
            // The meter file is unlocked once before the write attempts, and nothing is written
            // when the control file is empty.
            if (_upgradeCtrlFile == "" || _meterFile == null || 
                !_meterFile.UnlockEraseWriteMeterFile(StrUpgradeCtrlFileName)) return false;

            _actualOperation = Resources.StrFwUpdateStateDownloadUpgradeControlFile;
            var tryCounter = 0;
            bool response;
            do
            {
                // The whole control file is written as ASCII at offset 0.
                response = _meterFile.WriteMeterFile(
                    StrUpgradeCtrlFileName, Encoding.ASCII.GetBytes(_upgradeCtrlFile), 0);
                if (!response)
                {
                    ReestablishMeterFileSystem();
                }
            } while (!response && (tryCounter++ < FileWriteRetries) && !StopUpdateProcess);

            // The register values saved during preparation are written back after the write
            // attempts, whatever their result, and before the trigger.
            foreach (var registerAndValue in _registersAfterUpdate)
            {
                _genesisMeter.WriteRegister(registerAndValue.Key, registerAndValue.Value, true);
            }

            return ((!StopUpdateProcess) && response);
        }

        /// <summary>
        /// Triggers the OTA update process by writing a non-zero value in the corresponding file.
        /// </summary>
        /// <returns>True - when trigger succeeded, False - when trigger by the meter was failed.</returns>
        private bool TriggerUpgrade()
        {
            _actualOperation = Resources.StrFwUpdateStateTriggerUpgrade;
            _genesisMeter.TransmitProtocol.SetResponseTimeout(2000);
            // The trigger write gets a 2000 ms response timeout, which is restored to the default
            // right after.
            var response = _genesisMeter.WriteRegister(Register.System.TriggerFwUpgrade, true, true, false);
            _genesisMeter.TransmitProtocol.SetDefaultResponseTimeout();
            // The operation text shows whether the meter accepted the trigger.
            _actualOperation = response ? Resources.StrMeterAppTriggerAccepted : Resources.StrMeterAppTriggerFailed;
            // The local app list is updated to the file versions without reading the meter back.
            foreach (var meterApp in _genesisMeter.MeterAppListVersion)
            {
                if (meterApp.Update)
                {
                    foreach (var fileApp in FileApps)
                    {
                        if (meterApp.AppId != fileApp.AppId) continue;
                        // Every loaded image with this AppId is applied in turn, so the last one
                        // in FileApps decides the local values.
                        meterApp.StrVersion = fileApp.StrVersion;
                        meterApp.Crc = fileApp.Crc;
                        meterApp.Version = fileApp.Version;
                        meterApp.IsInstalled = true;
                    }
                }else if (meterApp.Erase)
                {
                    // An erased app is cleared locally, so the comparison then reports it as
                    // Unavailable.
                    meterApp.IsInstalled = false;
                    meterApp.StrVersion = "";
                    meterApp.Version = 0;
                    meterApp.Crc = 0x00;
                }
            }

            // Remembered records are dropped so the comparison uses the new local versions and
            // updated apps show Ok; this runs whether or not the trigger was accepted.
            _updatedMeterApps.Clear();
            CompareAllMeterAndFileApps(true);
            return response;
        }

        /// <summary>
        /// Formats with at least two hex digits, for example 5 as 0x05.
        /// </summary>
        public static string ConvertAppIdToString(uint appId)
        {
            return $"0x{appId:X2}";
        }

        /// <summary>
        /// Formats with at least four hex digits, for example 0xAB as 0x00AB.
        /// </summary>
        public static string ConvertCrcToString(uint crc)
        {
            return $"0x{crc:X4}";
        }

        /// <summary>
        /// Reads the release folder's description text, and the last file whose path contains both
        /// product and .txt wins. It returns true even when no such file exists, leaving
        /// packageFile empty.
        /// </summary>
        public static bool LoadPackageFile(string fwRootPath, string releaseName, 
            out string packageFile)
        {
            packageFile = "";
            if (string.IsNullOrEmpty(fwRootPath) || 
                string.IsNullOrEmpty(releaseName)) return false;

            try
            {
                if (!ValidateFwSubDirectory(fwRootPath, releaseName, out var filePathNames)) return false;

                foreach (var filePathName in filePathNames.Where(f => 
                             f.Contains("product") && f.Contains(".txt")))
                {
                    packageFile = File.ReadAllText(filePathName);
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Loads the OTA package file description.
        /// </summary>
        /// <param name="filePathName">File path name of the OTA package file such as 'package.txt'.</param>
        /// <returns>True if package file exists and is not empty, otherwise returns False.</returns>
        public bool LoadPackageFile(string filePathName)
        {
            // A missing file returns false and keeps the previously loaded description.
            if (!File.Exists(filePathName)) return false;
            _packageDescriptionFile = File.ReadAllText(filePathName);
            return _packageDescriptionFile.Length != 0;
        }

        /// <summary>
        /// Loads the OTA package file description from a string.
        /// </summary>
        /// <param name="text">Package file description.</param>
        /// <returns>True if text contains characters, otherwise returns False.</returns>
        public bool LoadPackageFileFromText(string text)
        {
            // A null text is stored and then throws on the length check.
            _packageDescriptionFile = text;
            return _packageDescriptionFile.Length != 0;
        }

        /// <summary>
        /// Validates the loaded OTA update files with the OTA package description.
        /// </summary>
        /// <returns>True if all the loaded OTA files are verified valid with the package description, otherwise returns False.</returns>
        public bool ValidateFileAppsWithPackageFile()
        {
            // Requires a description, at least one image and every image valid.
            if (string.IsNullOrEmpty(_packageDescriptionFile) || FileApps.Count == 0 ||
                FileApps.Any(f => !f.IsValid))
            {
                return false;
            }

            // Lines are split only at line feeds, so a carriage return stays at the end of each
            // line.
            var packageFileLines = _packageDescriptionFile.Split('\n');
            var appsVerifiedValid = 0;
            foreach (var fileApp in FileApps)
            {
                // For the app id in FlexnetVersionAppId the version is compared as two hex bytes,
                // for example Version 0x0203 as 02.03; other apps use their version text.
                var strVersion = (fileApp.AppId == FlexnetVersionAppId) ?
                  $"{(fileApp.Version & 0xFF00) >> 8:X2}.{fileApp.Version & 0xFF:X2}" : fileApp.StrVersion;

                // Each image adds the number of lines that contain its id, its CRC, its version
                // and the three labels as substrings, so an image described on two lines adds 2;
                // the final total must equal the number of images.
                appsVerifiedValid += packageFileLines.Count(line =>
                  line.Contains(StrPackageFileAppId) && line.Contains(ConvertAppIdToString(fileApp.AppId)) &&
                  line.Contains(StrPackageFileAppCrc) && line.Contains(ConvertCrcToString(fileApp.Crc)) &&
                  line.Contains(StrPackageFileAppVersion) && line.Contains(strVersion));
            }

            // Without both core revision lines the package is not valid, and the core revision
            // limits stay unchanged.
            _strCoreRevisionMinimum = packageFileLines.FirstOrDefault(line =>
              line.Contains(StrCoreRevisionMinId) && line.Contains(StrCoreRevisionCordonelId));
            _strCoreRevisionMaximum = packageFileLines.FirstOrDefault(line =>
              line.Contains(StrCoreRevisionMaxId) && line.Contains(StrCoreRevisionCordonelId));
            if (_strCoreRevisionMinimum == null || _strCoreRevisionMaximum == null) return false;
            // Both limits are set even when the image count checked below does not match.
            CoreRevisionMinimum = ExtractVersionFromString(_strCoreRevisionMinimum);
            CoreRevisionMaximum = ExtractVersionFromString(_strCoreRevisionMaximum);

            return appsVerifiedValid == FileApps.Count;
        }

        /// <summary>
        /// Removes characters outside the given class before parsing, so 0x1A loses its x, becomes
        /// 01A and parses as 26; an empty result returns false.
        /// </summary>
        public static bool HexStringToInteger<T>(string hexString, ref T intNumber)
        {
            var t = typeof(T);

            // Replace all characters except the predefined
            var replace = Regex.Replace(hexString, "[^0-9,A-F,a-f]", "");

            if (t == typeof(ulong))
            {
                // ulong is parsed on its own because its range exceeds that of long.
                if (ulong.TryParse(replace, System.Globalization.NumberStyles.HexNumber,
                  new System.Globalization.CultureInfo("en"), out var ulongNumber))
                {
                    intNumber = (T)Convert.ChangeType(ulongNumber, t);
                    return true;
                }
                else
                {
                    return false;
                }
            }

            if (!long.TryParse(replace, System.Globalization.NumberStyles.HexNumber,
                new System.Globalization.CultureInfo("en"), out var longNumber))
                return false;
            
            // Convert.ChangeType throws OverflowException when the value does not fit T, for
            // example 1FF into a byte, instead of returning false.
            intNumber = (T)Convert.ChangeType(longNumber, t);
            return true;
        }

        /// <summary>
        /// Parses each description line that contains Id, CRC and version into an image record
        /// without bytes, and adds it when every field parsed. Example: Id 0x05, CRC 0x1234,
        /// version 1.02 gives AppId 5, Crc 0x1234 and version parts 1 and 2. Any exception ends the
        /// whole parse, keeping the records added so far.
        /// </summary>
        public static void GetPackageFileApplications(string packageDescriptionFile, List<FileApplications> apps)
        {
            try
            {
                var packageFileLines = packageDescriptionFile.Split('\n');
                foreach (var line in packageFileLines)
                {
                    if (!line.Contains(StrPackageFileAppId) || !line.Contains(StrPackageFileAppCrc) ||
                        !line.Contains(StrPackageFileAppVersion))
                    {
                        continue;
                    }
                    var isValid = true;
                    var fileApp = new FileApplications("package description file content - unnamed app");
                    // Elements are split at commas, then at spaces; the first word is the label
                    // and the second the value.
                    var lineElements = line.Split(',');
                    foreach (var element in lineElements)
                    {
                        var mainElements = element.Split(' ');
                        var elements = new List<string>();
                        // Empty pieces from repeated or leading spaces are dropped, so a leading
                        // space before CRC still gives CRC as the first word.
                        elements.AddRange(mainElements.Where(str => !string.IsNullOrEmpty(str)));

                        // Each comma-separated element is expected as "label value". An element
                        // without both makes the line invalid.
                        if (elements.Count < 2)
                        {
                            isValid = false;
                            continue;
                        }
                        // Labels are compared per element: Id must match exactly, while a label
                        // such as CRC16 also fills Crc and CRC32 is skipped.
                        if (elements[0].Equals(StrPackageFileAppId))
                        {
                            isValid &= HexStringToInteger(elements[1], ref fileApp.AppId);
                        }
                        if (elements[0].Contains(StrPackageFileAppCrc) && !elements[0].Contains(StrPackageFileAppCrc32))
                        {
                            isValid &= HexStringToInteger(elements[1], ref fileApp.Crc);
                        }
                        if (elements[0].Equals(StrPackageFileAppVersion) && fileApp.AppId != FlexnetVersionAppId)
                        {
                            byte major = 0x00;
                            byte minor = 0x00;
                            var strVersions = elements[1].Split('.');
                            // The two version parts are parsed as hex, not decimal. A version with
                            // no dot is invalid.
                            isValid &= HexStringToInteger(strVersions[0], ref major);
                            isValid &= strVersions.Length > 1 && HexStringToInteger(strVersions[1], ref minor);
                            fileApp.StrVersion = GenesisMeter.BuildFwVersion(out fileApp.Version, major, minor);
                            isValid &= !string.IsNullOrEmpty(fileApp.StrVersion);
                        }
                        // The version rule depends on the AppId parsed so far, so the Id element
                        // has to come before version on the line.
                        if (elements[0].Equals(StrPackageFileAppVersion) && fileApp.AppId == FlexnetVersionAppId)
                        {
                            fileApp.StrVersion = GenesisMeter.BuildFlexnetFwVersion(out fileApp.Version, elements[1]);
                            isValid &= !string.IsNullOrEmpty(fileApp.StrVersion);
                        }
                    }
                    // One record is added per qualifying line, so duplicate lines give duplicate
                    // records.
                    if (isValid) apps.Add(fileApp);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Get the package description file Maximum core revision.
        /// </summary>
        /// <param name="packageDescriptionFile">File content read from 'package.txt'.</param>
        /// <returns>Returns a nullable int with the maximum core revision suited for the firmware, otherwise returns null, if fail.</returns>
        public static int? GetCoreRevisionMax(string packageDescriptionFile)
        {
            // Returns null when the text is null or has no line with both the maximum label and
            // the text in StrCoreRevisionCordonelId, since First throws and the exception is
            // caught.
            try
            {
                var packageFileLines = packageDescriptionFile.Split('\n');
                var strCoreRevisionMax = packageFileLines.First(line =>
                    line.Contains(StrCoreRevisionMaxId) && line.Contains(StrCoreRevisionCordonelId));
                if (!string.IsNullOrEmpty(strCoreRevisionMax))
                {
                    return ExtractVersionFromString(strCoreRevisionMax);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Checks if the meter core revision is supported by the firmware ac to package description file content.
        /// </summary>
        /// <param name="coreRevision">The core revision of the meter as an nullable integer.</param>
        /// <returns>Returns true if the meter's core revision is supported by the firmware, otherwise Returns false.</returns>
        public bool CheckCoreRevision(int? coreRevision)
        {
            // Inclusive range check against the limits set by ValidateFileAppsWithPackageFile; for
            // example limits 300 and 399 accept 307. Without those limits, a description or a
            // revision it returns false.
            if (!CoreRevisionMaximum.HasValue || !CoreRevisionMinimum.HasValue ||
                _packageDescriptionFile == null || !coreRevision.HasValue) return false;

            return (coreRevision >= CoreRevisionMinimum) && (coreRevision <= CoreRevisionMaximum);
        }
        
        /// <summary>
        /// Extracts int from string
        /// </summary>
        /// <param name="versionString">Text holding a major and a minor number.</param>
        /// <returns>The major number multiplied by 100 plus the minor number.</returns>
        private static int ExtractVersionFromString(string versionString)
        {
            var majorVersion = 0;
            var minorVersion = 0;
            // Splits at every non-digit and takes the first number found before the last piece as
            // major; every later number overwrites minor. For a line ending in 3.07 and a carriage
            // return the pieces are empty strings, 3, 07 and a final empty piece, giving 3 * 100 +
            // 7 = 307.
            var majorMinorArray = Regex.Split(versionString, @"\D");
            int index;
            for (index = 0; index < (majorMinorArray.Length - 1); index++)
            {
                if (string.IsNullOrEmpty(majorMinorArray[index]))
                {
                    continue;
                }
                // The second loop starts on this same piece, so minor first takes the major value
                // and is then overwritten by any later number.
                majorVersion = int.Parse(majorMinorArray[index]);
                break;
            }
            for (; index < majorMinorArray.Length; index++)
            {
                if (string.IsNullOrEmpty(majorMinorArray[index]))
                {
                    continue;
                }
                minorVersion = int.Parse(majorMinorArray[index]);
            }

            return majorVersion * MajorMultiply + minorVersion;
        }
    }
}
