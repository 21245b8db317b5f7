namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Режим кеширования структур
    /// </summary>
    public enum EntityCacheMode
    {
        /// <summary>
        /// Кешируется фильтрованная копия
        /// </summary>
        Filtered = 0,

        /// <summary>
        /// Нет кеширования - структуры загружаются полностью из RMS
        /// </summary>
        RMS = 1,

        /// <summary>
        /// Нет кеширования - структуры читаются из файла сразу
        /// </summary>
        Non = 2
    }
}
