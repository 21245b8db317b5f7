using System;
using System.Xml.Serialization;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Класс, содержащий информацию о последнем загруженном файле со специального
	/// сервера для последующей загрузки файлов определённого типа на кассовый сервер.
	/// </summary>
	public sealed class DownloaderLocalState : WorkerLocalState {
		#region Fields
		/// <summary> Размер загруженного файла. </summary>
		[XmlIgnore]
		long lastSize;
		/// <summary>
		/// Persisted through the public properties below; the private fields themselves are marked
		/// XmlIgnore.
		/// </summary>
		[XmlIgnore]
		DateTime lastModifiedDate;
		/// <summary> Имя загруженного файла. </summary>
		[XmlIgnore]
		string lastFileName;
		#endregion

		/// <summary>
		/// It starts at 0, and LastModifiedDate at MinValue, so on the first run any remote file
		/// except one with both default values counts as changed.
		/// </summary>
		public long LastSize {
			get { return lastSize; }
			set { lastSize = value; }
		}

		/// <summary> Дата последнего изменения загруженного файла. </summary>
		public DateTime LastModifiedDate {
			get { return lastModifiedDate; }
			set { lastModifiedDate = value; }
		}
		public string LastFileName {
			get { return lastFileName; }
			set { lastFileName = value; }
		}
	}
}
