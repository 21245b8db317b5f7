/*
 * Builds state file names from a type and identifiers, and loads state objects with a fallback to
 * a fresh instance.
 */
using System;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {
	public static class LocalStateHelper {
		#region Methods

		public static string GetLocalStateFileName(Type localStateType, params string[] uniqueIdentifiers) {
			// For type DownloaderLocalState and identifiers "a", "b", this returns
			// "DownloaderLocalState.a.b.xml".
			return localStateType.Name + "." + string.Join(".", uniqueIdentifiers) + ".xml";
		}
		public static T GetLocalState<T>(string fileName, Type localStateType) {
			T localState;
			if (!ObjectStateSaver.LoadObjectState(fileName, localStateType, out localState)) {
				localState = (T)Activator.CreateInstance(localStateType);
			}
			return localState;
		}
		#endregion
	}
}
