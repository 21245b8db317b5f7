using System;
using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher {
	/// <summary>
	/// Derives from MarshalByRefObject, so callers in another application domain can use an
	/// instance by reference.
	/// </summary>
	public abstract class LoadableDataProcessor : MarshalByRefObject {
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(LoadableDataProcessor));
		/// <summary>
		/// This must be called before Initialize, so a processor can reach ParentWorker while it
		/// initializes.
		/// </summary>
		public void SetParent(WorkerBase parent) {
			if (parent == null) {
				throw new BrarovoException("Parent worker must be specified.");
			}
			ParentWorker = parent;
		}
		/// <summary> При переопределении возвращает объект настроек обработчика.
		/// Вызывается при первой загрузке настроек обработчика текущего паблишера. </summary>
		public virtual IXmlStored CreateSettings() {
			return null;
		}
		/// <summary> При переопределении выполняет начальную инициализацию. </summary>
		/// <param name="settings"> Настройки обработчика. </param>
		public virtual void Initialize(IXmlStored settings) { }
		/// <summary> При переопределении выполняет очистку объекта перед использованием. 
		/// Вызывается перед каждым использованием обработчика. </summary>
		public virtual void CleanUp() { }
		/// <summary> При переопределении вызывается после CleanUp и перед началом работы обработчика
		/// непосредственно с данными. </summary>
		/// <param name="organizationID"> Идентификатор организации. </param>
		public virtual void InitializeOrganization(string organizationID) { }
		#region Properties
		/// <summary> Получить логер. </summary>
		protected static log4net.ILog LOG {
			get { return logWrapper.Log; }
		}
		/// <summary> Получить прашивающий. </summary>
		public WorkerBase ParentWorker { get; private set; }
		/// <summary> Отображаемое имя. </summary>
		public abstract string DisplayName { get; }
		/// <summary> Имя файла, создаваемого специализированным клиентом. </summary>
		public virtual string ExportFileName {
			// The default export file name; Downloader passes it through GetUniqueFileName before
			// using it remotely.
			get { return "braratroData.xml"; }
		}
		/// <summary> Тип связанного обработчика. </summary>
		public abstract Type RelatedDataProcessorType { get; }
		#endregion
	}
}
