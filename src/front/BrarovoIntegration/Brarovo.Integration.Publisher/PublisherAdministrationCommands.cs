/*
 * Adds administrative calls to the publisher that work only while a user lock is held. Each call
 * checks the lock first and throws if it is not held, then delegates to the worker for one or all
 * organizations.
 */
using System.Collections.Generic;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
	public partial class Publisher
	{
		void CheckInUserLock()
		{
			if (PublisherState != PublisherState.UserLock)
			{
				throw new BrarovoException("This method must be used in user locking block.");
			}
		}

		public bool DataCanBeProcessed(CryptoContainerInfo info, out string description)
		{
			CheckInUserLock();
			return Worker.DataCanBeProcessed(info, out description);
		}

		public List<ExportImportDataRecord> GetLastDataDescription()
		{
			CheckInUserLock();
			List<ExportImportDataRecord> res = new List<ExportImportDataRecord>();
			for (int i = 0; i < OrganizationIDs.Count; i++)
			{
				// Each organization becomes current in turn, and the index stays on the last one
				// afterwards.
				currentOrganizationIndex = i;
				ExportImportDataRecord r = Worker.GetLastDataDescription();
				if (r != null)
				{
					res.Add(r);
				}
			}
			return res;
		}

		public byte[] GetLastData(string organizationID)
		{
			CheckInUserLock();
			CurrentOrganizationID = organizationID;
			return Worker.GetLastData();
		}

		public void SetLastData(byte[] data)
		{
			CheckInUserLock();
			// Applies to whichever organization is currently selected, e.g. the one last set by
			// GetLastData.
			Worker.SetLastData(data);
		}
	}
}
