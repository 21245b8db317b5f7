using System;
using System.IO;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary> Уникальные имена файлов ответов: [имя].[guid].[тип обработчика][.расширение] </summary>
	public static class UniqueFileNameHelper {
		public static string GetUniqueFileName(string fileName, Type processorType) {
			return BuildFileName(fileName, GuidGenerator.Next().ToString("N"), processorType);
		}
		/// <summary> Маска, под которую попадают только имена GetUniqueFileName для того же типа. </summary>
		public static string GetSearchMask(string fileName, Type processorType) {
			return BuildFileName(fileName, "*", processorType);
		}
		private static string BuildFileName(string fileName, string uniquePart, Type processorType) {
			return string.Format("{0}.{1}.{2}{3}", Path.GetFileNameWithoutExtension(fileName), uniquePart, processorType.Name, Path.GetExtension(fileName));
		}
	}
}
