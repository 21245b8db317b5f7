/*
 * Abstract base for a worker that runs a scheduled, retried operation for a parent Publisher and
 * keeps its progress in a per-worker local state file. CheckState loads that state under a lock.
 * It asks CyclicOperation whether an operation is due and merges this with any pending request. It
 * then runs InternalDoOperation, which calls the overridable DoOperation up to the configured
 * number of attempts. SetImmediateOperation and CheckResponses follow the same load, modify and
 * save cycle on the same file. Traffic counters are copied from the saved state into properties
 * before work and written back in a finally block, so they accumulate across checks.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using LogWrapper = Brarovo.Framework.Common.LogWrapper;

using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher
{
    public abstract class WorkerBase
    {
        #region Constant & Fields

        /// <summary>
        /// One logger shared by every worker instance and exposed through LOG.
        /// </summary>
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(WorkerBase));

        protected const string RMSRemoteSubFolder = "RMS";

        protected const string ChainRemoteSubFolder = "Chain";

        /// <summary>
        /// Used when no settings are given or AttemptCount is unset, giving a single attempt.
        /// </summary>
        private const int DEFAULT_OPERATION_RETRY_COUNT = 1;

        private const int DEFAULT_OPERATION_RETRY_DELAY_IN_MS = 0;

        /// <summary>
        /// 10*60*1000 = 600000 ms, the timeout used only when operation settings are null.
        /// </summary>
        private const int DEFAULT_OPERATION_TIMEOUT_IN_MS = 10*60*1000;

        /// <summary>
        /// Safety margin: retries stop once accumulated attempt time reaches the timeout minus
        /// 10000 ms.
        /// </summary>
        private const int CLEAR_TIME_ZONE_IN_MS = 10000;

        private readonly Publisher parentPublisher;

        #endregion

        #region Abstraction

        public abstract string DisplayName { get; }

        public abstract LoadableDataProcessor LoadableProcessor { get; }

        internal abstract void Initialize(object settings);

        internal abstract string GetRemoteSubFolder(bool isChain);

        /// <summary>
        /// Selects both the state file path and the concrete type that the saved state is read back
        /// as.
        /// </summary>
        protected abstract Type LocalStateType { get; }

        #endregion

        protected static log4net.ILog LOG
        {
            get { return logWrapper.Log; }
        }

        public Publisher ParentPublisher
        {
            get { return parentPublisher; }
        }

        public bool CancellationPending
        {
            get { return ParentPublisher.CancellationPending; }
        }

        public ResponseHelper ResponseHelper { get; protected set; }

        /// <summary>
        /// Loaded from the saved state before each check and saved after it, so values keep growing
        /// across runs.
        /// </summary>
        public int BytesSend { get; internal set; }

        public int BytesReceive { get; internal set; }

        internal Type OverridedRelatedProcessorType { get; set; }

        public Type RelatedProcessorType
        {
            // A non-null override wins; otherwise the loadable processor's related type is used.
            get { return OverridedRelatedProcessorType ?? LoadableProcessor.RelatedDataProcessorType; }
        }

        private WorkerLocalState GetLocalState()
        {
            // Reads the state afresh on each call; callers must save it back through
            // ObjectStateSaver with the same path for changes to persist.
            return LocalStateHelper.GetLocalState<WorkerLocalState>(ParentPublisher.GetLocalStateFilePath(LocalStateType), LocalStateType);
        }

        protected WorkerBase(Publisher publisher)
        {
            parentPublisher = publisher;
        }

        internal virtual void CleanUp()
        {
        }

        internal virtual void InitializeOrganization(string organizationID)
        {
        }

        private bool CheckRemoteConnection()
        {
            ProtocolHelper protocol = null;
            try
            {
                // Traffic is added and the protocol released in finally, even when the connection
                // check fails or throws.
                protocol = ParentPublisher.InitializeProtocol();
                if (!protocol.CheckConnection())
                {
                    // A failed check throws instead of returning false, so InternalDoOperation
                    // logs it as a failed attempt.
                    throw new BrarovoException("Can not connect to remote resource");
                }
                return true;
            }
            finally
            {

                if (protocol != null)
                {
                    BytesSend += protocol.BytesSend;
                    BytesReceive += protocol.BytesReceive;
                    protocol.ReleaseProtocol();
                }
            }
        }

        protected virtual bool DoOperation(WorkerLocalState state)
        {
            // Default operation is only a connectivity check; subclasses override it with the real
            // work.
            return CheckRemoteConnection();
        }

        private static bool CheckTimeForOperation(DateTime checkingDate, CyclicOperationSettings settings, WorkerLocalState state)
        {
            if (settings == null)
            {
                // With null settings nothing is ever due by schedule; only the NeedDoOperation
                // flag can trigger a run.
                LOG.Debug("Operation settings not defined. Time for operation not calculated.");
                return false;
            }
            CyclicOperation op = new CyclicOperation(settings);
            return op.NeedProcess(checkingDate, state.LastOperation);
        }

        /// <summary>
        /// Serialises the load, modify and save of the state file among SetImmediateOperation,
        /// CheckResponses and CheckState on this instance.
        /// </summary>
        private readonly object syncObj = new object();

        public void SetImmediateOperation()
        {
            lock (syncObj)
            {
                WorkerLocalState state = GetLocalState();
                state.NeedDoOperation = true;
                // Saved at once so the request survives until the next CheckState picks it up.
                ObjectStateSaver.SaveObjectState(ParentPublisher.GetLocalStateFilePath(LocalStateType), state);
                ClearCashedData();
            }
        }

        protected virtual void ClearCashedData()
        {
        }

        private static void SetNextOperation(WorkerLocalState state, DateTime timePoint, CyclicOperationSettings settings)
        {
            if (settings == null)
            {
                // MaxValue marks "never"; CheckState's else branch also skips recomputing it when
                // settings are null.
                state.NextOperation = DateTime.MaxValue;
                return;
            }

            LOG.Debug("Last succesfull operation: " + state.LastOperation.ToString("dd:MM:yyyy HH:mm:ss"));
            LOG.Debug("Last operation has beed planned at: " + state.NextOperation.ToString("dd:MM:yyyy HH:mm:ss"));
            CyclicOperation op = new CyclicOperation(settings);

            // The next time is computed from the check moment, not from the last successful
            // operation.
            DateTime nextDt = op.CalcNextTime(timePoint);

            state.NextOperation = nextDt;
            LOG.Info("Next operation planned at " + nextDt.ToString("dd:MM:yyyy HH:mm:ss"));
        }

        private bool InternalDoOperation(CyclicOperationSettings operationSettings, WorkerLocalState state)
        {
            // Example: AttemptCount 3, AttemptDelayInMs null and IntervalInMin 5 give 3 attempts,
            // no delay and a 300000 ms timeout, so retrying stops once failed attempts total
            // 290000 ms. Null settings give 1 attempt, 0 delay and 600000 ms.
            int attemptCount = operationSettings != null && operationSettings.AttemptCount.HasValue ? operationSettings.AttemptCount.Value : DEFAULT_OPERATION_RETRY_COUNT;
            int retryDelayInMs = operationSettings != null && operationSettings.AttemptDelayInMs.HasValue ? operationSettings.AttemptDelayInMs.Value : DEFAULT_OPERATION_RETRY_DELAY_IN_MS;
            int timeoutInMs = operationSettings != null ? operationSettings.IntervalInMin * 60 * 1000 : DEFAULT_OPERATION_TIMEOUT_IN_MS;
            int attempt = 0;
            bool result = false;
            long totalOperationTimeMs = 0;
            Stopwatch attemptTimer = new Stopwatch();
            // Runs attemptCount attempts; a count of zero or less runs none and returns false.
            while (attempt <= attemptCount - 1)
            {
                // Cancellation is checked before each attempt and leaves result false.
                if (ParentPublisher.CancellationPending)
                {
                    LOG.Debug("Operation canceled");
                    break;
                }
                attemptTimer.Reset();
                attemptTimer.Start();

                attempt++;
                LOG.DebugFormat("Attempt {0} to do operation..", attempt);
                try
                {
                    result = DoOperation(state);
                }
                catch (ThreadAbortException)
                {
                    // Thread aborts are rethrown rather than counted as a failed attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    LOG.Debug("Error on attempt: " + ex.Message, ex);
                    result = false;
                    // The exception is also reported to the processor when it is an
                    // UploadPrepareWorker.
                    if (LoadableProcessor is UploadPrepareWorker)
                    {
                        ((UploadPrepareWorker)LoadableProcessor).OnLogResult(true, ex, null);
                    }
                }
                attemptTimer.Stop();
                // Only attempt time is summed; the retry sleep lies outside the timer, so delays
                // do not count toward the timeout.
                totalOperationTimeMs += attemptTimer.ElapsedMilliseconds;

                if (result)
                {
                    LOG.Debug("Attempt sucessfull.");
                    // The success hook runs before the caller records LastOperation, still under
                    // the state lock.
                    OnOperationCompleteSuccesfull();
                    break;
                }
                LOG.Debug("Attempt failed.");
                // The timeout is checked only after a failed attempt, so one long attempt may
                // exceed it.
                if (totalOperationTimeMs >= timeoutInMs - CLEAR_TIME_ZONE_IN_MS)
                {
                    LOG.DebugFormat("Operation interrupted by timeout: {0} ms.", timeoutInMs);
                    break;
                }
                // Forces a full garbage collection before waiting for the next attempt.
                GC.GetTotalMemory(true);
                Thread.Sleep(retryDelayInMs);
            }
            return result;
        }

        private void InitTrafficCounters(WorkerLocalState state)
        {
            BytesSend = state.BytesSend;
            BytesReceive = state.BytesReceive;
        }

        internal void CheckResponses(DateTime checkingDate)
        {
            // Returns when duplex is off or when no subclass has set a ResponseHelper.
            if (!ParentPublisher.PublisherSettings.UseDuplexConnection || ResponseHelper == null)
            {
                return;
            }
            lock (syncObj)
            {
                WorkerLocalState state = GetLocalState();
                InitTrafficCounters(state);
                try
                {
                    logWrapper.Log.DebugFormat("Check responses for organization: '{0}'", ParentPublisher.CurrentOrganizationID);
                    ResponseHelper.CheckState(checkingDate);
                }
                finally
                {
                    // State is saved even if CheckState throws; the exception still propagates,
                    // since there is no catch.
                    state.BytesReceive = BytesReceive;
                    state.BytesSend = BytesSend;
                    ObjectStateSaver.SaveObjectState(ParentPublisher.GetLocalStateFilePath(LocalStateType), state);
                }
            }
        }

        internal virtual bool CheckState(DateTime checkingDate, CyclicOperationSettings operationSettings)
        {
            lock (syncObj)
            {
                WorkerLocalState state = GetLocalState();
                InitTrafficCounters(state);
                // Recorded before any work so it is saved even if the check fails.
                state.LastCheck = checkingDate;
                try
                {
                    bool needOperation = CheckTimeForOperation(checkingDate, operationSettings, state);
                    if (needOperation)
                    {
                        ClearCashedData();
                        // NextOperation advances as soon as an operation is due, before it runs; a
                        // failed run is retried through NeedDoOperation instead.
                        SetNextOperation(state, checkingDate, operationSettings);
                    }
                    // OR keeps a pending request from SetImmediateOperation or from an earlier
                    // failed run.
                    state.NeedDoOperation = state.NeedDoOperation || needOperation;
                    if (state.NeedDoOperation)
                    {
                        LOG.Info("Check for operation: operation needed");
						// The flag stays true on failure, so the next CheckState tries again.
						state.NeedDoOperation = !InternalDoOperation(operationSettings, state);
						if (!state.NeedDoOperation)
					    {
						    state.LastOperation = checkingDate;
					    }
                    }
                    else
                    {
                        // A planned time already passed is recomputed from now, so the logged next
                        // time is not stale.
                        if (operationSettings != null && checkingDate > state.NextOperation)
                        {
                            var op = new CyclicOperation(operationSettings);
                            state.NextOperation = op.CalcNextTime(checkingDate);
                        }
                        string nextOpStr = operationSettings == null ? "never" : state.NextOperation.ToString("dd:MM:yyyy HH:mm:ss");
                        LOG.Info("Check for operation: next operation planned at " + nextOpStr);
                    }
                    // Returns the inverse of state.HasErrors, not the operation's result.
                    return !state.HasErrors;
                }
                catch (ThreadAbortException)
                {
                    LOG.Debug("Thread has been aborted.");
                    return !state.HasErrors;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and swallowed; finally still saves the state.
                    LOG.Error(ex);
                    return !state.HasErrors;
                }
                finally
                {
                    state.BytesReceive = BytesReceive;
                    state.BytesSend = BytesSend;
                    ObjectStateSaver.SaveObjectState(ParentPublisher.GetLocalStateFilePath(LocalStateType), state);
                }
            }
        }

        /// <summary>
        /// Default: the worker cannot process any data; subclasses override it.
        /// </summary>
        internal virtual bool DataCanBeProcessed(CryptoContainerInfo info, out string description)
        {
            description = null;
            return false;
        }

        internal virtual ExportImportDataRecord GetLastDataDescription()
        {
            return null;
        }

        
        internal virtual byte[] GetLastData()
        {
            return null;
        }

        internal virtual void SetLastData(byte[] data)
        {
        }

        /// <summary>
        /// Hook called from InternalDoOperation after the first successful attempt.
        /// </summary>
        protected virtual void OnOperationCompleteSuccesfull()
        {
            
        }
    }
}
