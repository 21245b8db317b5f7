/*
 * Serializable record for one file to export or import. A new record starts valid and marked for
 * processing. FileName is derived from FilePath rather than stored.
 */
using System;
using System.IO;

namespace Brarovo.Integration.Publisher {
	[Serializable]
	public sealed class ExportImportDataRecord {
		public ExportImportDataRecord() {
			IsValid = true;
			NeedToProcess = true;
		}
		public DataRecordType RecordType { get; set; }
		public bool NeedToProcess { get; set; }
		public string FilePath { get; set; }
		public string OrganizationID { get; set; }
		public string FileName { get { return Path.GetFileName(FilePath); } }
		public string Description { get; set; }
		public long FileSize { get; set; }
		public bool IsValid { get; set; }
		public IPublisher DestinationPublisher { get; set; }
	}
}
