/*
 * Default IFileStateChecker. Lock and temporary file names are built by appending a fixed suffix
 * to the source name, so "Least.htm" gives "Least.htm.rl", "Least.htm.wl" and "Least.htm.part".
 * Presence checks look for those names in a directory listing the caller has already fetched,
 * ignoring case.
 */
using System.Collections.Generic;

namespace Brarovo.Integration.Publisher {
	/// <summary> Реализация по умолчанию. </summary>
	internal sealed class DefaultFileStateChecker : IFileStateChecker {
		const string TEMPORARY_EXT = ".part";
		const string LOCKED_FOR_READ_EXT = ".rl";
		const string LOCKED_FOR_WRITE_EXT = ".wl";

		public bool StateIsCorrect(IEnumerable<FileInfo> files, string sourceFileName) {
			// Accepts every listing: neither the files nor the name are examined.
			return true;
		}
		public bool FileIsPresent(IEnumerable<FileInfo> files, string fileName) {
			return GetFile(files, fileName) != null;
		}
		public FileInfo GetFile(IEnumerable<FileInfo> files, string fileName) {
			// Both sides are upper-cased, so "DATA.XML" matches "data.xml". The first match wins,
			// and null means no match.
			fileName = fileName.ToUpper();
			var res = files.GetEnumerator();
			while (res.MoveNext()) {
				if (res.Current.Name.ToUpper() == fileName) {
					return res.Current;
				}
			}
			return null;
		}
		public bool FileIsLockForWrite(IEnumerable<FileInfo> files, string sourceFileName) {
			return FileIsPresent(files, GetNameForWriteLock(sourceFileName));
		}
		public bool FileIsLockForRead(IEnumerable<FileInfo> files, string sourceFileName) {
			return FileIsPresent(files, GetNameForReadLock(sourceFileName));
		}
		public string GetNameForReadLock(string sourceFileName) {
			return sourceFileName + LOCKED_FOR_READ_EXT;
		}
		public string GetNameForWriteLock(string sourceFileName) {
			return sourceFileName + LOCKED_FOR_WRITE_EXT;
		}
		public string GetNameForTemporary(string sourceFileName) {
			return sourceFileName + TEMPORARY_EXT;
		}
	}
}
