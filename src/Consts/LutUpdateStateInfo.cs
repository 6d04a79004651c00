/*
 * Maps each LUT-update state to a fixed English status message and back. It uses the same
 * table-and-scan scheme as the firmware-update states, but with literal strings instead of
 * resource lookups. Both methods search a private array of state/message pairs linearly and take
 * the first match. The table is built once and never modified.
 */
using System.Linq;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile.Consts
{
    public static class LutUpdateStateInfo
    {
        /// <summary>
        /// Covers every member except LutUpdateStateListDelimiter. All messages are distinct, so
        /// each text maps back to exactly one state.
        /// </summary>
        private static readonly LutUpdateStateText[] StateInfos =
        {
            new LutUpdateStateText()
            {
                State = LutUpdateState.Idle,
                Message = ""
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.StepFailed,
                Message = "Processing Step Failed"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.UpdateFailed,
                Message = "LUT Update Failed"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.StartInitial,
                Message = "Initial start"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.RepeatLutUpdate,
                Message = "Repeat update"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.UploadLutFile,
                Message = "Upload LUT file from meter"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.DownloadLutFile,
                Message = "Download LUT file to meter"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.CompareLutFile,
                Message = "Compare LUT file"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.FinalizeLutDownload,
                Message = "Finalize LUT file installation"
            },
            new LutUpdateStateText()
            {
                State = LutUpdateState.EraseLutFile,
                Message = "Erase LUT file in meter"
            },
        };

        /// <summary>
        /// Returns the Message of the matching pair, or null for LutUpdateStateListDelimiter, which
        /// has no entry.
        /// </summary>
        public static string GetTextFromState(LutUpdateState state)
        {
            return StateInfos.Where(stateInfo => stateInfo.State == state).Select(stateInfo => stateInfo.Message).FirstOrDefault();
        }

        /// <summary>
        /// Matching is exact and case-sensitive. For example, "LUT Update Failed" gives
        /// UpdateFailed, but "LUT update failed" matches nothing and falls back to
        /// default(LutUpdateState), which is Idle (value 0).
        /// </summary>
        public static LutUpdateState GetStateFromText(string text)
        {
            return StateInfos.Where(stateInfo => stateInfo.Message == text).Select(stateInfo => stateInfo.State).FirstOrDefault();
        }
    }

    public enum LutUpdateState
    {
        Idle,
        StepFailed,
        UpdateFailed,
        StartInitial,
        RepeatLutUpdate,
        UploadLutFile,
        DownloadLutFile,
        CompareLutFile,
        FinalizeLutDownload,
        EraseLutFile,
        /// <summary>
        /// Has value 10, one past EraseLutFile, and is never returned by GetStateFromText.
        /// </summary>
        LutUpdateStateListDelimiter,
    }

    public struct LutUpdateStateText
    {
        public LutUpdateState State;
        public string Message;
    }
}
