namespace Logic.ProductionToProductMapper
{
    /// <summary>
    /// The firmware package service's data.
    /// </summary>
    public static class Files
    {
        public static class Fw
        {
            /// <summary>
            /// One file of a firmware package; in JSON FileContent is base64.
            /// </summary>
            public class FilePart
            {
                public string FileName { get; set; }
                public byte[] FileContent { get; set; }
            }

            /// <summary>
            /// One entry of the service's package list.
            /// </summary>
            public class Package
            {
                public int FileId { get; set; }
                public string Version { get; set; }
                public bool IsForProduction { get; set; }
            }
        }
    }
}
