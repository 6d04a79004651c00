/*
 * Maps the states of the meter reset sequence to fixed English status messages and back. Both
 * lookups scan a private array of state/message pairs and return the first match. When nothing
 * matches, they fall back to null text or to the Idle state. The entries follow the enum order,
 * but the lookups do not depend on that order because each state and each message appears at most
 * once.
 */
using System.Linq;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts
{
    public static class MeterResetPsuStateInfo
    {
        /// <summary>
        /// WaitReboot and ResetStateListDelimiter have no entry here, so they have no display text.
        /// </summary>
        private static readonly MeterResetPsuStateText[] StateInfos =
        {
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.Idle,
                Message = ""
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.StepFailed,
                Message = "Processing Step Failed"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.RepeatReset,
                Message = "Repeat reset"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.ResetFailed,
                Message = "Reset Failed"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.ResetSucceeded,
                Message = "Reset succeeded"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.StartInitial,
                Message = "Initial start"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.StoreConfigurations,
                Message = "Store configurations of all apps"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.BuildUpgradeFile,
                Message = "Build flexnetversion upgrade file"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.DownloadUpgradeFile,
                Message = "Download flexnetversion upgrade file"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.DownloadUpgradeCtrlFile,
                Message = "Download upgrade control file"
            },
            new MeterResetPsuStateText()
            {
                State = MeterResetPsuState.TriggerUpgrade,
                Message = "Trigger upgrade"
            },
            
        };

        /// <summary>
        /// Returns null for WaitReboot and ResetStateListDelimiter, because FirstOrDefault finds no
        /// pair for them. Callers that show the text need to handle that.
        /// </summary>
        public static string GetTextFromState(MeterResetPsuState state)
        {
            return StateInfos.Where(stateInfo => stateInfo.State == state).Select(stateInfo => stateInfo.Message).FirstOrDefault();
        }

        /// <summary>
        /// An unmatched or differently cased text yields default(MeterResetPsuState), which is Idle
        /// (value 0). WaitReboot can never come from this method because it has no message.
        /// </summary>
        public static MeterResetPsuState GetStateFromText(string text)
        {
            return StateInfos.Where(stateInfo => stateInfo.Message == text).Select(stateInfo => stateInfo.State).FirstOrDefault();
        }
    }

    public enum MeterResetPsuState
    {
        Idle,
        StepFailed,
        RepeatReset,
        ResetFailed,
        ResetSucceeded,
        StartInitial,
        StoreConfigurations,
        BuildUpgradeFile,
        DownloadUpgradeFile,
        DownloadUpgradeCtrlFile,
        TriggerUpgrade,
        /// <summary>
        /// Has value 11 and, unlike the members around it, is absent from the message table.
        /// </summary>
        WaitReboot,
        ResetStateListDelimiter,
    }

    public struct MeterResetPsuStateText
    {
        public MeterResetPsuState State;
        public string Message;
    }
}
