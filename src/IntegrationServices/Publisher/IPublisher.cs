using System.Collections.Generic;
using Brarovo.Framework.Common.Plugin;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Сервис передачи данных
    /// </summary>
    public interface IPublisher : IPlugin
    {
        /// <summary>
        /// Тестирование плагина
        /// </summary>
        void Test();

        /// <summary>
        /// Состояние плагина
        /// </summary>
        PublisherState PublisherState { get; }
        
        /// <summary>
        /// Возвращает информацию может ли сервис обработать данные
        /// </summary>
        /// <param name="info">Информация о данных</param>
        /// <param name="description">Короткое описание данных</param>
        /// <returns>Сервис может обработать данные</returns>
        bool DataCanBeProcessed(CryptoContainerInfo info, out string description);
        /// <summary>
        /// Устанавливает признак ручной блокировки
        /// </summary>
        /// <returns> Успешность/неуспешность </returns>
        bool SetUserLock(bool locking);

        /// <summary>
        /// Получить данные последней операции доступной для аудита
        /// </summary>
        List<ExportImportDataRecord> GetLastDataDescription();

        /// <summary>
        /// Получить данные последней операции доступной для аудита (выгрузка данных)
        /// </summary>
        byte[] GetLastData(string organizationID);

        /// <summary>
        /// Установить данные для импорта (прием данных)
        /// </summary>
        void SetLastData(byte[] data);

        /// <summary>
        /// Exposes the loadable data processor. WorkerBase.RelatedProcessorType falls back to the
        /// RelatedDataProcessorType of a worker's processor when no override is set.
        /// </summary>
        LoadableDataProcessor LoadableProcessor { get; } 
    }
}
