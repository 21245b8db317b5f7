/*
 * Runs a background plugin that periodically uploads or downloads data for one or more
 * organizations, through a worker chosen by mode and a protocol helper chosen by remote resource
 * type. ThreadEntry initializes once and then, once a minute unless a user lock is held, walks all
 * organization IDs. It makes each one current by setting currentOrganizationIndex, so that
 * CurrentOrganizationID and every path helper refer to it. PublisherState coordinates the loop
 * with external callers, moving between Idle, Operation and UserLock. A stop request sets an event
 * that ends the loop's wait early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Common.Plugin;
using Brarovo.UI.Common.BackgroundTask;

namespace Brarovo.Integration.Publisher
{
	public sealed partial class Publisher : RunnablePlugin, IWorkerState, IPublisher
	{
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(Publisher));

		private readonly object organizationAccessSyncObject = new object();
	    /// <summary>
	    /// Set when the plugin state turns to Stopping, waking the main loop from its one-minute
	    /// wait.
	    /// </summary>
	    private readonly AutoResetEvent stoppingEvent = new AutoResetEvent(false);

	    private const int MAIN_LOOP_PERIOD_IN_MS = 60000;
		private readonly TimeSpan USER_LOCK_TIMEOUT = new TimeSpan(1, 0, 0);

		/// <summary>
		/// Selects which entry of OrganizationIDs the path helpers, file name helpers and worker
		/// calls use; loops assign it directly before each per-organization step.
		/// </summary>
		private volatile int currentOrganizationIndex = 0; 
	    private volatile PublisherState publisherState = PublisherState.Init;

		/// <summary>
		/// Time the user lock was set; DateTime.MinValue while no lock is held.
		/// </summary>
		private DateTime lockedAt = DateTime.MinValue;

	    public PublisherSettings PublisherSettings { get; private set; }
		private WorkerBase Worker { get; set; }

		#region Properties

		public override string DisplayName
		{
			get { return Worker.DisplayName; }
		}

		public LoadableDataProcessor LoadableProcessor
		{
			get { return Worker.LoadableProcessor; }
		}

		public CrypterBase Crypter { get; private set; }
		public bool IsChain { get; private set; }
		public bool WorkWithExtraFiles { get; private set; }
		public int BytesSend { get; private set; }
		public int BytesReceive { get; private set; }

		public string LocalDir
		{
			get
			{
				// Only the download worker has a local output folder; with an upload worker this
				// returns null.
				return Worker is Downloader ? ((Downloader) Worker).Settings.LocalDir : null;
			}
		}

		public List<string> OrganizationIDs { get; private set; }

		public string CurrentOrganizationID
		{
			get
			{
				lock (organizationAccessSyncObject)
				{
					// This also throws when the list is empty, because index 0 is then out of
					// range.
					if (currentOrganizationIndex < 0 || currentOrganizationIndex >= OrganizationIDs.Count)
					{
						throw new BrarovoException(string.Format("Invalid organizationIndex ({0})", currentOrganizationIndex));
					}
					return OrganizationIDs[currentOrganizationIndex];
				}
			}
			set
			{
				lock (organizationAccessSyncObject)
				{
					for (int i = 0; i < OrganizationIDs.Count; i++)
					{
						// Matches case-insensitively, so "org1" selects "ORG1"; an ID not in the
						// list throws and leaves the index unchanged.
						if (String.Compare(OrganizationIDs[i], value, true) == 0)
						{
							currentOrganizationIndex = i;
							return;
						}
					}
					throw new BrarovoException(string.Format(@"Organization (ID='{0}') is not applicable", value));
				}
			}
		}

		public override BasePluginSettings Settings { get { return PublisherSettings; } }

		public override void LoadSettings(string settingsXml)
		{
			base.LoadSettings(settingsXml);

			PublisherSettings = new PublisherSettings();
			PublisherSettings.Load(settingsXml);
		}

		protected override void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
		{
			RemotingHelper.RegisterSingletonObjectForUsingThroughIpc<Publisher, IPlugin>(pluginId);
		}

		#endregion

		#region Initialization and CleanUp routines

		private void Initialize()
		{
			// Entries are split on ';', empty ones are dropped and the rest trimmed, e.g. "A;
			// B;;C" gives A, B and C.
			string[] organizationArray = PublisherSettings.OrganizationIDs.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
			OrganizationIDs = new List<string>(organizationArray.Length);
			foreach (string organizationID in organizationArray)
			{
				OrganizationIDs.Add(organizationID.Trim());
			}

			switch (PublisherSettings.Mode)
			{
				case PublisherMode.Uploader:
					Worker = new Uploader(this);
					break;
				case PublisherMode.Downloader:
					Worker = new Downloader(this);
					break;
			}

			Worker.Initialize(PublisherSettings.WorkerSettings);

			// The override type name is looked up case-insensitively in the assembly of the
			// worker's processor; an unknown name throws rather than returning null.
			if (!String.IsNullOrEmpty(PublisherSettings.OverridedRelatedProcessorType))
			{
				Assembly processorAssembly = Worker.LoadableProcessor.GetType().Assembly;
				Worker.OverridedRelatedProcessorType = processorAssembly.GetType(PublisherSettings.OverridedRelatedProcessorType, true, true);
			}

			Crypter = CrypterBase.InitFromSettings(PublisherSettings.CryptoSettings);

			// Each organization becomes current in turn, so LocalTempFolderAbsolutePath points at
			// its folder before the worker initializes it; afterwards the index stays on the last
			// organization.
			for (int i = 0; i < OrganizationIDs.Count; i++)
			{
				currentOrganizationIndex = i;
				if (!Directory.Exists(LocalTempFolderAbsolutePath))
				{
					Directory.CreateDirectory(LocalTempFolderAbsolutePath);
				}
				Worker.InitializeOrganization(CurrentOrganizationID);
			}

			IsChain = PublisherSettings.IsCentalOffice;
			WorkWithExtraFiles = PublisherSettings.WorkWithCommonDatFiles;

		}

	    private void CleanUp()
	    {
			Worker.CleanUp();
	    }

		#endregion

	    #region File System helpers
		/// <summary>
		/// Получить комбинированный местный и удаленный путь к локальной временной папке для файлов относящихся к организации с идентификатором organizationID.
		/// </summary>
		public string TempFolderRelativePath
		{
			// Gives "<organization ID><sep><ID><sep>", e.g. "ORG1\7\" with the platform separator.
			get { return CurrentOrganizationID + Path.DirectorySeparatorChar + ID + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// Получить комбинированный путь к локальной временной папке для файлов относящихся к организации с идентификатором organizationID.
		/// </summary>
		public string LocalTempFolderAbsolutePath
		{
			// TempFolder always ends with a separator, so plain concatenation gives e.g.
			// "C:\Temp\ORG1\7\".
			get { return PublisherSettings.TempFolder + TempFolderRelativePath; }
		}

		/// <summary>
		/// Будет генерить наруже имя с идентификатором текущей организации.
		/// </summary>
		public string GetUniqueFileName(string fileName)
		{
			// Drops the directory and extension and always appends the current organization and
			// ".xml", e.g. "in\report.dat" with ORG1 becomes "report_ORG1.xml".
			return string.Format("{0}_{1}.xml", Path.GetFileNameWithoutExtension(fileName), CurrentOrganizationID);
		}

		internal string GetRemoteRelativeDirPath(ProtocolHelper hlp, string subFolder = "")
		{
			return hlp.GetRemoteRelativeDirPath(PublisherSettings.RemoteResource.Address, CurrentOrganizationID + Path.DirectorySeparatorChar + subFolder);
		}

		public string GetLocalStateFilePath(Type localStateType)
		{
			return LocalTempFolderAbsolutePath + LocalStateHelper.GetLocalStateFileName(localStateType, ID.ToString());
		}

		public T GetLocalState<T>()
		{
			return LocalStateHelper.GetLocalState<T>(GetLocalStateFilePath(typeof(T)), typeof(T));
		}
	    #endregion

	    #region protocol session

	    private ProtocolHelper GetProtocolHelper()
		{
			switch (PublisherSettings.RemoteResource.ResourceType)
			{
				case RemoteResourceType.FTP:
					return new FTPHelper();
				case RemoteResourceType.LocalFileSystem:
					return new FSHelper();
				case RemoteResourceType.HTTP:
					return new HTTPHelper();
			}
			throw new BrarovoException("Unsupported remote resource type: " + PublisherSettings.RemoteResource.ResourceType);
		}

		internal ProtocolHelper InitializeProtocol()
		{
			ProtocolHelper hlp = GetProtocolHelper();
			hlp.InitializeProtocol(PublisherSettings.RemoteResource);
			return hlp;
		}
		#endregion

		#region Logic

		public bool CancellationPending
		{
			get { return State == PluginState.Stopping; }
		}

		internal AutoResetEvent StoppingEvent { get { return stoppingEvent; } }

		protected override void InternalOnStateChanged()
		{
			if (State == PluginState.Stopping)
			{
				stoppingEvent.Set();
			}
		}

		private void PrintTrafficStats()
		{
			int totalTrafic = BytesReceive + BytesSend;
			// Splits the total into MB, KB and bytes using 1024-based units, e.g. 1,050,000 bytes
			// gives 1 MB, 1 KB and 400 bytes.
			int mo = totalTrafic / 1048576;
			int ko = (totalTrafic - mo * 1048576) / 1024;
			int o = totalTrafic - mo * 1048576 - ko * 1024;
			logWrapper.Log.InfoFormat("Bytes send: {0} Bytes receive: {1} Total: {2}Mb {3}Kb {4}b",
				BytesSend, BytesReceive, mo, ko, o);
		}

		private void WaitForIdle()
		{
			// Polls once a second with no timeout, so a caller blocks for as long as the state
			// stays Operation, UserLock or Init.
			while (PublisherState != PublisherState.Idle)
			{
				Thread.Sleep(1000);
			}
		}

		public void EnterToOperation()
		{
			WaitForIdle();
			PublisherState = PublisherState.Operation;
		}

		public void LeaveOperation()
		{
			PublisherState = PublisherState.Idle;
		}

		protected override void ThreadEntry()
		{
			// The state is Init during Initialize, so EnterToOperation callers wait and
			// SetUserLock(true) returns false until setup finishes.
			PublisherState = PublisherState.Init;
			Initialize();
			PublisherState = PublisherState.Idle;

			while (State != PluginState.Stopping)
			{
				///если нажата кнопка "Блокировать процесс синхронизации и выгрузки файлов", то ожидаем отжатия этой кнопки,
				/// но не более одного часа
				if (InUserLock())
				{
					logWrapper.Log.Info("Waiting for user lock release");
				}
				else
				{
					EnterToOperation();
					try
					{
						// Counters are reset at the start of each pass and summed over
						// organizations, so the statistics cover one pass only.
						BytesSend = 0;
						BytesReceive = 0;
						for (int orgIndex = 0; orgIndex < OrganizationIDs.Count; orgIndex++)
						{
							currentOrganizationIndex = orgIndex;

							if (State == PluginState.Stopping)
								break;

							try
							{
								logWrapper.Log.DebugFormat("Check state for organization: '{0}'", CurrentOrganizationID);
								Worker.CheckResponses(DateTime.Now);
								Worker.CheckState(DateTime.Now, PublisherSettings.OperationSettings);
								BytesSend += Worker.BytesSend;
								BytesReceive += Worker.BytesReceive;
							}
							catch (ThreadAbortException)
							{
								logWrapper.Log.Debug("Thread has been aborted..");
								break;
							}
							catch (Exception e)
							{
								logWrapper.Log.Error("Exception on state check: " + e.Message);
							}
						}
						PrintTrafficStats();
					}
					finally
					{
						LeaveOperation();
					}
				}

				// Waits one minute between passes, or less if a stop request sets the event.
				StoppingEvent.WaitOne(MAIN_LOOP_PERIOD_IN_MS, false);
			}
			CleanUp();
		}

	    private bool InUserLock()
		{
			if (PublisherState != PublisherState.UserLock)
			{
				return false;
			}
			// E.g. a lock set at 10:00 is dropped on the first check at or after 11:00, and the
			// state returns to Idle so the next pass runs.
			if (DateTime.Now.Subtract(lockedAt) >= USER_LOCK_TIMEOUT)
			{
				logWrapper.Log.DebugFormat("User lock ({0}) has been released by timeout {1}.", lockedAt.ToString("dd:MM:yyyy HH:mm:ss"), USER_LOCK_TIMEOUT);
				lockedAt = DateTime.MinValue;
				PublisherState = PublisherState.Idle;
				return false;
			}
			return true;
		}

		public PublisherState PublisherState
		{
			get
			{
				return publisherState;
			}
			set
			{
				publisherState = value;
			}
		}

		#endregion

		#region IPublisher

		public bool SetUserLock(bool locking)
		{
			// A lock can only be taken from Idle, so the call returns false during initialization,
			// during an operation or while a lock is already held.
			if (locking && PublisherState != PublisherState.Idle)
			{
				return false;
			}

			if (locking)
			{
				PublisherState = PublisherState.UserLock;
				lockedAt = DateTime.Now;
				logWrapper.Log.Debug("Set user lock");
			}
			else
			{
				PublisherState = PublisherState.Idle;
				lockedAt = DateTime.MinValue;
				logWrapper.Log.Debug("Release user lock");
			}

			return true;
		}

		public void Test()
		{
			logWrapper.Log.Debug("Test() called..");
		}

		#endregion
	}
}
