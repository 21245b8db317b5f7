// Stand-in for the plug-in host's base classes (Brarovo.Framework.Common, Brarovo.Framework.Common.Plugin).
using System;
using System.Threading;
using System.Xml;

namespace Brarovo.Framework.Common.Plugin
{
    public interface IPlugin
    {
    }
}

namespace Brarovo.Framework.Common
{
    public enum PluginState
    {
        Stopped,
        Running,
        Stopping
    }

    public abstract class BasePluginSettings
    {
        public abstract void Load(XmlNode settingsNode);

        public abstract void Save(XmlNode settingsNode);

        public void Load(string settingsXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(settingsXml);
            Load(doc.DocumentElement);
        }
    }

    public abstract class RunnablePlugin
    {
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(RunnablePlugin));

        private volatile PluginState state = PluginState.Stopped;

        private Thread thread;

        public int ID { get; set; }

        public PluginState State
        {
            get { return state; }
        }

        public abstract string DisplayName { get; }

        public abstract BasePluginSettings Settings { get; }

        public virtual void LoadSettings(string settingsXml)
        {
        }

        protected abstract void RegisterSingletonObjectForUsingThroughIpc(int pluginId);

        protected abstract void ThreadEntry();

        protected virtual void InternalOnStateChanged()
        {
        }

        public void Start()
        {
            RegisterSingletonObjectForUsingThroughIpc(ID);
            state = PluginState.Running;
            thread = new Thread(Run) { IsBackground = true, Name = "Plug-in " + ID };
            thread.Start();
        }

        public void Stop()
        {
            state = PluginState.Stopping;
            InternalOnStateChanged();
            if (thread != null)
            {
                thread.Join();
            }
            state = PluginState.Stopped;
        }

        private void Run()
        {
            try
            {
                ThreadEntry();
            }
            catch (Exception ex)
            {
                logWrapper.Log.Error("Plug-in " + ID + " stopped on error: " + ex.Message, ex);
            }
        }
    }
}
