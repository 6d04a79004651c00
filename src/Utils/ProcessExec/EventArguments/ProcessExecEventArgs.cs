using System;

namespace Jaltelio.Common.Utils.ProcessExec.EventArguments
{
    /// <summary>
    /// One progress report: the operation, its overall percent, the step now running and that
    /// step's percent.
    /// </summary>
    public class ProcessExecEventArgs : EventArgs
    {
        public string Operation { get; }
        public double OverallProcessPercent { get; }
        public string ActualOperation { get; }
        public double SingleProcessPercent { get; }

        public ProcessExecEventArgs(string operation, double overallProcessPercent = 0, string actualOperation = "",
            double singleProcessPercent = 0)
        {
            Operation = operation;
            OverallProcessPercent = overallProcessPercent;
            ActualOperation = actualOperation;
            SingleProcessPercent = singleProcessPercent;
        }
    }
}
