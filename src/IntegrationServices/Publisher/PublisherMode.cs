namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Режим плагина
    /// </summary>
    public enum PublisherMode
    {
        /// <summary>
        /// Режим выгрузки
        /// </summary>
        Uploader = 0,

        /// <summary>
        /// Режим загрузки
        /// </summary>
        Downloader = 1,
    }
}
