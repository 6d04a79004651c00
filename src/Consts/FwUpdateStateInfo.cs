/*
 * Maps each firmware-update state to a display message from the project's localized resources, and
 * maps a message back to its state. Both lookups search the same private array of state/message
 * pairs with a linear LINQ scan and take the first match. The table is built once at type
 * initialization and never changed, so the two methods can be called in any order.
 */
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Properties;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts
{
    public static class FwUpdateStateInfo
    {
        /// <summary>
        /// Has one entry per enum member except FwUpdateStateListDelimiter. A state added to the
        /// enum needs a matching entry here, or GetTextFromState returns null for it.
        /// </summary>
        private static readonly FwUpdateStateText[] StateInfos =
        {
            new FwUpdateStateText()
            {
                State = FwUpdateState.Idle,
                Message = Resources.StrFwUpdateStateIdle
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.StepFailed,
                Message = Resources.StrFwUpdateStateStepFailed
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.UpdateFailed,
                Message = Resources.StrFwUpdateStateUpdateFailed
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.StartInitial,
                Message = Resources.StrFwUpdateStateStartInitial
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.EraseTstFile,
                Message = Resources.StrEraseTstFile
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.RepeatFwUpdate,
                Message = Resources.StrFwUpdateStateRepeatFwUpdate
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.UploadFileApps,
                Message = Resources.StrFwUpdateStateUploadFileApps
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.DownloadFileApps,
                Message = Resources.StrFwUpdateStateDownloadFileApps
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.CompareFileApps,
                Message = Resources.StrFwUpdateStateCompareFileApps
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.DownloadUpgradeControlFile,
                Message = Resources.StrFwUpdateStateDownloadUpgradeControlFile
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.BuildUpgradeControlFile,
                Message = Resources.StrFwUpdateStateBuildUpgradeControlFile
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.BuildFileApps,
                Message = Resources.StrFwUpdateStateBuildFileApps
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.TriggerUpgrade,
                Message = Resources.StrFwUpdateStateTriggerUpgrade
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.EraseUpdateFile,
                Message = Resources.StrFwUpdateStateEraseUpdateFile
            },
            new FwUpdateStateText()
            {
                State = FwUpdateState.PrepareUpdate,
                Message = Resources.StrFwUpdateStatePrepareUpdate
            },
        };

        /// <summary>
        /// Finds the pair whose State equals the argument and returns its Message. For a state with
        /// no entry, such as FwUpdateStateListDelimiter, FirstOrDefault yields null, so callers
        /// that display the text must handle null.
        /// </summary>
        public static string GetTextFromState(FwUpdateState state)
        {
            return StateInfos.Where(stateInfo => stateInfo.State == state).Select(stateInfo => stateInfo.Message).FirstOrDefault();
        }

        /// <summary>
        /// Uses exact, case-sensitive ordinal string comparison. When no message matches,
        /// FirstOrDefault returns default(FwUpdateState), which is Idle (value 0), so an unknown
        /// text looks the same as a real Idle result. If two resource strings were ever equal, the
        /// state listed earlier in the table would win.
        /// </summary>
        public static FwUpdateState GetStateFromText(string text)
        {
            return StateInfos.Where(stateInfo => stateInfo.Message == text).Select(stateInfo => stateInfo.State).FirstOrDefault();
        }
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order (Idle is 0, PrepareUpdate is 14),
    /// so inserting or reordering members changes the number of every later member.
    /// </summary>
    public enum FwUpdateState
    {
        Idle,
        StepFailed,
        UpdateFailed,
        StartInitial,
        EraseTstFile,
        RepeatFwUpdate,
        UploadFileApps,
        DownloadFileApps,
        CompareFileApps,
        DownloadUpgradeControlFile,
        BuildUpgradeControlFile,
        BuildFileApps,
        TriggerUpgrade,
        EraseUpdateFile,
        PrepareUpdate,
        /// <summary>
        /// Has value 15 and no table entry, so GetStateFromText never returns it.
        /// </summary>
        FwUpdateStateListDelimiter,
    }
    public struct FwUpdateStateText
    {
        public FwUpdateState State;
        public string Message;
    }
}
