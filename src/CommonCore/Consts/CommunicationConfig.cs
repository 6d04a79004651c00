namespace Jaltelio.Common.CommonCore.Consts
{
    /// <summary>
    /// Communication settings shared by every register request.
    /// </summary>
    public static class CommunicationConfig
    {
        /// <summary>
        /// Retries of a register request that names none of its own.
        /// </summary>
        public static int RequestRetries { get; set; } = 2;
    }
}
