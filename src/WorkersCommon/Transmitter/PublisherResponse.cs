/*
 * A serializable response record queued by response helpers. Each instance gets a fresh ID and the
 * current format version on construction. An optional typed tag is stored as an XML string through
 * ObjectStateSaver, and GetTag reads it back as the requested type.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {
	[Serializable]
	public class PublisherResponse {
		private const int CURRENT_VERSION = 1;
		public int Version { get; set; }
		public Guid ID { get; set; }
		public ResponseType ResponseType { get; set; }
		public Guid ContainerID { get; set; }
		public string ContainerName { get; set; }
		public string OrgID { get; set; }
		public string Message { get; set; }
		public string SerializedTag { get; set; }
		public PublisherResponse() {
			Version = CURRENT_VERSION;
			ID = GuidGenerator.Next();
		}
		/// <summary>
		/// Chains to the parameterless constructor, so ID and Version are set before the fields
		/// below.
		/// </summary>
		public PublisherResponse(ResponseType responseType, Guid containerID, string containerName, string orgID, string message, string serializedTag) : this() {
			ResponseType = responseType;
			ContainerID = containerID;
			ContainerName = containerName;
			OrgID = orgID;
			Message = message;
			SerializedTag = serializedTag;
		}
		public override string ToString() {
			// Empty or null Message and SerializedTag print as "null".
			return string.Format("PulisherResponse: [{0}] [{1}] [{2}]", ResponseType, (string.IsNullOrEmpty(Message) ? "null" : Message), (string.IsNullOrEmpty(SerializedTag) ? "null" : SerializedTag));
		}
		public void SetTag<T>(T tag) {
			var sb = new System.Text.StringBuilder();
			// The writer is disposed before the StringBuilder is read, so all XML is flushed into
			// SerializedTag.
			using (var writer = XmlWriter.Create(sb)) {
				ObjectStateSaver.SaveObjectState(writer, tag);
			}
			SerializedTag = sb.ToString();
		}
		public T GetTag<T>() {
			StringReader stringReader = new StringReader(SerializedTag);
			// CheckCharacters is off, so characters that are invalid in XML do not stop the tag
			// from being read. A null SerializedTag makes the StringReader constructor throw.
			XmlReaderSettings xmlSetting = new XmlReaderSettings() { CheckCharacters = false };
			T toReturn;
			using (XmlReader xmlReader = XmlReader.Create(stringReader, xmlSetting)) {
				ObjectStateSaver.LoadObjectState(xmlReader, typeof(T), out toReturn);
			}

			return toReturn;
		}
	}
}
