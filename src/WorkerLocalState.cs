using System;
using System.Diagnostics;

namespace Brarovo.Integration.Publisher {
    /// <summary>
    /// Состояние воркера
    /// </summary>
    [Serializable]
    [DebuggerStepThrough]
    public class WorkerLocalState {
        /// <summary>
        /// Момент последней проверки состояния воркера
        /// </summary>
        public DateTime LastCheck {
            get;
            set;
        }

        /// <summary>
        /// Момент последнего выполнения воркером операции
        /// </summary>
        public DateTime LastOperation {
            get;
            set;
        }

        /// <summary>
        /// Момент следующего выполнения воркером операции
        /// </summary>
        public DateTime NextOperation {
            get;
            set;
        }

        /// <summary>
        /// Сборщик ожидает выполнения некоторой операции
        /// </summary>
        public bool NeedDoOperation {
            get;
            set;
        }

        /// <summary>
        /// Воркер содержит ошибки
        /// </summary>
        public bool HasErrors {
            get;
            set;
        }

        /// <summary>
        /// Байт отправлено
        /// </summary>
        public int BytesSend {
            get;
            set;
        }

        /// <summary>
        /// Байт получено
        /// </summary>
        public int BytesReceive {
            get;
            set;
        }

        public WorkerLocalState() {
            // A new state reports errors until something clears this flag.
            HasErrors = true;
            // Local time, not UTC. Compare it only with local times.
            LastCheck = DateTime.Now;
            // MinValue stands for "never". It sorts before any real moment, so a NextOperation of
            // MinValue is always already due.
            LastOperation = DateTime.MinValue;
            NextOperation = DateTime.MinValue;
        }
    }
}
