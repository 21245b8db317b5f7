/*
 * A List that saves itself to XML and reads itself back. The file name is
 * typeof(SaveableList<T>).Name, which is "SaveableList`1" for every T, plus uniquePart, so only
 * uniquePart tells files apart. LoadLastState returns an empty list when the file cannot be
 * loaded.
 */
using System.Collections.Generic;
using System.IO;

using Brarovo.Framework.Xml;

namespace Brarovo.Integration.Publisher {
	public class SaveableList<T> : List<T> {
		public static SaveableList<T> LoadLastState(string folder, string uniquePart) {
			string fileName = Path.Combine(folder, LocalStateHelper.GetLocalStateFileName(typeof(SaveableList<T>), uniquePart));
			return LocalStateHelper.GetLocalState<SaveableList<T>>(fileName, typeof(SaveableList<T>));
		}
		public void SaveState(string folder, string uniquePart) {
			string fileName = Path.Combine(folder, LocalStateHelper.GetLocalStateFileName(typeof(SaveableList<T>), uniquePart));
			ObjectStateSaver.SaveObjectState(fileName, this);
		}
	}
}
