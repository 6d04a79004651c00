namespace Jaltelio.Common.CommonCore.Configuration
{
    /// <summary>
    /// Addresses of the firmware package service. BaseAddress is the setting that points the
    /// library at the service.
    /// </summary>
    public static class ServiceUrls
    {
        public static string BaseAddress { get; set; } = "http://localhost:5080/";

        public static string ListAllCordonelFwPackagesUrl()
        {
            return BaseAddress + "fw/packages";
        }

        /// <summary>
        /// Ends so that "{id}&amp;readContent=true" completes it.
        /// </summary>
        public static string DownloadFileParts()
        {
            return BaseAddress + "files/parts?fileId=";
        }
    }
}
