using System;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Содержит информация о файле.
	/// </summary>
	[Serializable]
	public class FileInfo {
		/// <summary>
		/// Имя файла.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Размер файла.
		/// </summary>
		public long FileSize { get; set; }

		/// <summary>
		/// Дата и время последней модификации.
		/// </summary>
		public DateTime LastModified { get; set; }

		/// <summary>
		/// A parameterless constructor, so the type can be created empty and filled through its
		/// setters.
		/// </summary>
		public FileInfo() {
		}
		public FileInfo(string name, long fileSize, DateTime lastModified) {
			Name = name;
			FileSize = fileSize;
			LastModified = lastModified;
		}
		/// <summary>
		/// Used in the download log. Equals is not overridden, so List.Remove finds an instance
		/// only by reference.
		/// </summary>
		public override string ToString() {
			return string.Format("Name={0}, Size={1}, LastModified={2}", Name, FileSize, LastModified);
		}
	}
}
