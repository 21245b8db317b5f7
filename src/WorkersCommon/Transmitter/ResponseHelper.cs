/*
 * A persisted queue of PublisherResponse objects. It lives in the publisher's temp folder under a
 * file named after the concrete subclass. AddResponse and Clear save the queue immediately.
 * CheckState throttles ProcessResponses with CyclicOperation, keeping the last run date in a
 * separate state file that is saved even when processing fails. InitProtocol and ReleaseProtocol
 * bracket remote work, adding byte counters to the parent worker.
 */
using System;
using System.IO;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using log4net;

namespace Brarovo.Integration.Publisher {
	public abstract class ResponseHelper {
		#region Fields
		protected const string RESPONSE_FILE_NAME = "rs.dat";
		protected readonly WorkerBase parentWorker;
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(ResponseHelper));
		/// <summary>
		/// Implemented by subclasses to do the actual sending. CheckState calls it only when the
		/// interval says it is due.
		/// </summary>
		protected abstract void ProcessResponses();
		/// <summary>
		/// Starts empty, is replaced by LoadLastState, and is written out after every AddResponse
		/// or Clear.
		/// </summary>
		protected SaveableList<PublisherResponse> responses = new SaveableList<PublisherResponse>();
		#endregion
		protected ResponseHelper(WorkerBase parent) {
			parentWorker = parent;
		}
		#region Methods
		public void LoadLastState() {
			// The saved queue is loaded only when the publisher has organizations; otherwise the
			// current in-memory list is kept.
			if (0 < parentWorker.ParentPublisher.OrganizationIDs.Count) {
				responses = SaveableList<PublisherResponse>.LoadLastState(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, GetType().Name);
			}
			LOG.InfoFormat("{0} responses in queue", responses.Count);
		}
		public void SaveState() {
			if (null != responses) {
				responses.SaveState(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, GetType().Name);
				LOG.InfoFormat("{0} responses saved", responses.Count);
			}
		}
		public void CheckState(DateTime checkingDate) {
			string stateFileName = Path.Combine(parentWorker.ParentPublisher.LocalTempFolderAbsolutePath, LocalStateHelper.GetLocalStateFileName(typeof(ResponseHelperLocalState), GetType().Name));
			ResponseHelperLocalState localState = LocalStateHelper.GetLocalState<ResponseHelperLocalState>(stateFileName, typeof(ResponseHelperLocalState));
			try {
				// StartTime one month before the check date gives CyclicOperation a start point
				// already in the past.
				var settings = new CyclicOperationSettings() { IntervalInMin = parentWorker.ParentPublisher.PublisherSettings.DuplexCheckIntervalInMin, StartTime = checkingDate.AddMonths(-1) };
				if (new CyclicOperation(settings).NeedProcess(checkingDate, localState.LastOperationDate)) {
					ProcessResponses();
					// The date advances only after ProcessResponses completes; an exception leaves
					// it unchanged, so the next check runs again.
					localState.LastOperationDate = checkingDate;
				}
			} catch (Exception ex) {
				// Errors are logged and swallowed, so callers never see a processing failure.
				LOG.Error("Unexpected error: " + ex.Message);
			} finally {
				ObjectStateSaver.SaveObjectState(stateFileName, localState);
			}
		}
		public void Clear() {
			responses.Clear();
			SaveState();
		}
		public void AddResponse(PublisherResponse response) {
			responses.Add(response);
			SaveState();
		}
		#endregion
		#region Properties
		protected static ILog LOG {
			get { return logWrapper.Log; }
		}
		public bool IsEmpty {
			get { return responses == null || 0 == responses.Count; }
		}
		#endregion
		#region Methods
		protected ProtocolHelper InitProtocol() {
			var hlp = parentWorker.ParentPublisher.InitializeProtocol();
			string remotePath = parentWorker.ParentPublisher.GetRemoteRelativeDirPath(hlp, "");
			string error;
			// The remote root folder is created when missing; the result of creating it is not
			// checked.
			if (!hlp.DirExists(remotePath, out error)) {
				hlp.CreateDir(remotePath, out error);
			}
			return hlp;
		}
		/// <summary>
		/// Tolerates null, so callers can release in finally even when InitProtocol failed.
		/// </summary>
		protected void ReleaseProtocol(ProtocolHelper protocol) {
			if (null == protocol) {
				return;
			}
			parentWorker.BytesSend += protocol.BytesSend;
			parentWorker.BytesReceive += protocol.BytesReceive;
			protocol.ReleaseProtocol();
		}
		#endregion
	}
}
