/*
 * Holds the date on which CheckState last ran ProcessResponses.
 */
using System;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	[System.Diagnostics.DebuggerStepThrough]
	public class ResponseHelperLocalState
	{
		public DateTime LastOperationDate { get; set; }
	}
}
