namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Тип удаленного ресурса
    /// </summary>
    public enum RemoteResourceType
    {
        /// <summary>
        /// Сервер FTP
        /// </summary>
        FTP = 0,

        /// <summary>
        /// Web сервер
        /// </summary>
        HTTP = 1,

        /// <summary>
        /// Локальная фаиловая система
        /// </summary>
        LocalFileSystem = 2,

    }
}
