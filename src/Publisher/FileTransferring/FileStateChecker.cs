using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary> Содержит классы, интерфейсы, для работы с файлами сос разных
	/// источников статических данных. Идея состоит в том, что в файле
	/// по маске поиска вводится список запрашиваемых файлов. Каждый файл
	/// имеет формат таким образом, что первые символы - это имя файла,
	/// которое нас интересует, а последующие символы - уточняющие. Напримиер:
	/// [Имя_файла.расширение][.Уточнение], Least.htm.LOCK.
	/// 
	/// 1) Least.htm - файл, необходимый для загрузки
	/// 2) Least.htm.LOCK - нотификатор, файл, нужен для указания процессу загрузки
	///		### что файл Least.htm не должен загружаться ###</summary>
	internal static class FileStateChecker {
		/// <summary>
		/// The default checker is installed before first use, so Checker is never null at startup.
		/// </summary>
		static FileStateChecker() {
			checker = new DefaultFileStateChecker();
		}

		static IFileStateChecker checker;
		public static IFileStateChecker Checker {
			get { return checker; }
		}
		/// <summary> Устанавливает реализацию для проверки состояний файлов. </summary>
		/// <param name="stateChecker"> Реализация. </param>
		public static void SetStateChecker(IFileStateChecker stateChecker) {
			if (checker == null) {
				throw new BrarovoException("State checker must be present.");
			}
			checker = stateChecker;
		}
	}
}
