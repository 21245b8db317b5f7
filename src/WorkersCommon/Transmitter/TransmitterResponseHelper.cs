/*
 * Sends queued responses to the remote resource in queue order and stops at the first failure.
 * Sent responses are removed from the queue and the queue is saved. Each response becomes a zipped
 * XML file, uploaded under a temporary name and then renamed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {

	public sealed class TransmitterResponseHelper : ResponseHelper {
		public TransmitterResponseHelper(WorkerBase parent) : base(parent) {
		}
		
		private bool SendResponseToRemoteResource(ProtocolHelper hlp, PublisherResponse response) {
			string zipFileName = null;
			try {
				// The name is made unique using the processor type, so separate responses do not
				// overwrite each other locally or remotely.
				var uniqueFile = UniqueFileNameHelper.GetUniqueFileName(RESPONSE_FILE_NAME, parentWorker.LoadableProcessor.GetType());
				string uploadingFile = Path.Combine(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, uniqueFile);
				ObjectStateSaver.SaveObjectState(uploadingFile, response); 
				zipFileName = uploadingFile + ".zip";
				ZipHelper.ZipFile(zipFileName, uploadingFile, null, false, false);
				File.Delete(uploadingFile);
				string error;
				string tempFileName = FileStateChecker.Checker.GetNameForTemporary(uniqueFile);
				// Uploading under the ".part" name and renaming afterwards means the final name
				// appears remotely only once the upload has finished.
				if (!hlp.UploadFile(zipFileName, tempFileName, out error)) {
					throw new BrarovoException(error);
				}
				if (!hlp.RenameFile(tempFileName, uniqueFile, out error)) {
					throw new BrarovoException(error);
				}
				return true;
			} catch (BrarovoException ex) {
				LOG.Error("Can not send response: " + ex.Message);
				return false;
			} finally {
				if (!string.IsNullOrEmpty(zipFileName) && File.Exists(zipFileName)) {
					File.Delete(zipFileName);
				}
			}
		}
		public void SendAllResponsesToRemoteResource() {
			if (responses.Count == 0) {
				return;
			}
			ProtocolHelper hlp = null;
			var tmpResponses = new List<PublisherResponse>();
			try {
				LOG.Debug("Try to send responses: " + responses.Count);
				hlp = InitProtocol();
				foreach (var r in responses) {
					if (!SendResponseToRemoteResource(hlp, r)) {
						// Stopping at the first failure keeps the unsent responses in their
						// original order for the next attempt.
						break;
					}
					tmpResponses.Add(r);
				}
			} finally {
				ReleaseProtocol(hlp);
				LOG.Debug("Responses sended: " + tmpResponses.Count);
				// Runs in finally, so responses sent before an exception are still removed and the
				// queue is saved.
				foreach (var r in tmpResponses) {
					responses.Remove(r);
				}
				if (tmpResponses.Count > 0)
					SaveState();
			}
		}
		protected override void ProcessResponses() {
			// Reloads the saved queue first, so responses added by other instances are included.
			LoadLastState();
			SendAllResponsesToRemoteResource();
		}
	}
}
