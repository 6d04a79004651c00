using System;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Utils.ProcessExec
{
    /// <summary>
    /// A process that reports its progress.
    /// </summary>
    public interface IProcessState
    {
        event EventHandler<ProcessExecEventArgs> OnProcessUpdate;
    }
}
