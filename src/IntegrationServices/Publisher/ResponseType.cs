namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Тип ответа распредленному сервису
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// Неизвестный тип ответв
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Пакет данных был обработан удачно
        /// </summary>
        PacketProcessedSuccessfully = 1,

        /// <summary>
        /// Пакет данных был обработан с одной или несколькими ошибками
        /// </summary>
        PacketProcessedWithError = 2,

        /// <summary>
        /// Внутренняя ошибка распределенного сервиса
        /// </summary>
        InternalError = 3,

        /// <summary>
        /// Информация
        /// </summary>
        Information = 4,
    }
}
