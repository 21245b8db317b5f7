namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Состояние плагина
    /// </summary>
    public enum PublisherState
    {
        /// <summary>
        /// Инициализация
        /// </summary>
        Init = 0,

        /// <summary>
        /// Простой
        /// </summary>
        Idle = 1,

        /// <summary>
        /// Выполняется операция
        /// </summary>
        Operation = 2,

        /// <summary>
        /// Ручная блокировка
        /// </summary>
        UserLock = 3
    }
}
