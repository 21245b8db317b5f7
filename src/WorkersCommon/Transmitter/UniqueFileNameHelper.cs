using System;

using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary> Уникальные имена файлов ответов: [имя].[guid].[тип обработчика].
	/// Имя не оканчивается расширением исходного (rs.dat), чтобы ответы не попадали под маску общих файлов *.dat,
	/// а временные файлы (.part) - под маску поиска ответов. </summary>
	public static class UniqueFileNameHelper {
		public static string GetUniqueFileName(string fileName, Type processorType) {
			return fileName + "." + GuidGenerator.Next().ToString("N") + "." + processorType.Name;
		}
		/// <summary> Маска, под которую попадают только имена GetUniqueFileName для того же типа. </summary>
		public static string GetSearchMask(string fileName, Type processorType) {
			return fileName + ".*." + processorType.Name;
		}
	}
}
