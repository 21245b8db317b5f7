using System.Collections.Generic;

namespace Brarovo.Integration.Publisher
{
    /// <summary>
    /// Checks whether a source file is ready to process, given its lock and temporary companion
    /// files. Every check works on a file list passed in by the caller, so its answer is only as
    /// current as that list. The Get*Name methods turn a source name into companion names. GetFile
    /// returns null when the name is not in the list.
    /// </summary>
    public interface IFileStateChecker
    {
        /// <summary>
        /// Проверяет состояние файла и временных файлов
        /// </summary>
        /// <param name="files">Список всех файлов</param>
        /// <param name="sourceFileName">Имя файла для которого рассчитывается состояние</param>
        /// <returns>Необходимо обработать</returns>
        bool StateIsCorrect(IEnumerable<FileInfo> files, string sourceFileName);

        /// <summary>
        /// Проверяет наличие файла
        /// </summary>
        /// <param name="files">Список всех файлов</param>
        /// <param name="sourceFileName">Имя файла для которого проводится проверка</param>
        /// <returns>Файл находится в указанной директории</returns>
        bool FileIsPresent(IEnumerable<FileInfo> files, string sourceFileName);

        /// <summary>
        /// Возвращает информацию о файле 
        /// </summary>
        /// <param name="files">Список всех файлов</param>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Информация о файле (null если файла нет или список не содержит информации о файле)</returns>
        FileInfo GetFile(IEnumerable<FileInfo> files, string fileName);

        /// <summary>
        /// Проверяет заблокирован ли файл на запись
        /// </summary>
        /// <param name="files">Список всех файлов</param>
        /// <param name="sourceFileName">Имя файла для которого проводится проверка</param>
        /// <returns>Файл заблокирован для записи</returns>
        bool FileIsLockForWrite(IEnumerable<FileInfo> files, string sourceFileName);

        /// <summary>
        /// Проверяет заблокирован ли файл на чтение
        /// </summary>
        /// <param name="files">Список всех файлов</param>
        /// <param name="sourceFileName">Имя файла для которого проводится проверка</param>
        /// <returns>Файл заблокирован для чтения</returns>
        bool FileIsLockForRead(IEnumerable<FileInfo> files, string sourceFileName);

        /// <summary>
        /// Возвращает имя читающей блокировки для файла
        /// </summary>
        /// <param name="sourceFileName">Имя файла</param>
        /// <returns>Имя читающей блокировки</returns>
        string GetNameForReadLock(string sourceFileName);

        /// <summary>
        /// Возвращает имя пишущей блокировки для файла
        /// </summary>
        /// <param name="sourceFileName">Имя файла</param>
        /// <returns>Имя пишущей блокировки</returns>
        string GetNameForWriteLock(string sourceFileName);

        /// <summary>
        /// Возвращает имя временного блокирующего файла для файла
        /// </summary>
        /// <param name="sourceFileName">Имя файла</param>
        /// <returns>Имя временного блокирующего файла</returns>
        string GetNameForTemporary(string sourceFileName);
    }
}
