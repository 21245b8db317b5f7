// Stand-in for the host framework's Brarovo.Framework.Common: exceptions, logging, settings storage and helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Xml;
using log4net;

namespace Brarovo.Framework.Common
{
    public class BrarovoException : Exception
    {
        public BrarovoException(string message)
            : base(message)
        {
        }
    }

    public sealed class LogWrapper
    {
        public LogWrapper(Type type)
        {
            Log = LogManager.GetLogger(type);
        }

        public ILog Log { get; private set; }
    }

    public interface IXmlStored
    {
        void Load(XmlNode settingsNode);

        void Save(XmlNode settingsNode);
    }

    public static class AssemblyHelper
    {
        /// <summary>
        /// Creates typeName from an assembly name, or from a .dll beside the program.
        /// </summary>
        public static T GetInstanceFrom<T>(string assembly, string typeName)
        {
            Assembly asm = assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, assembly))
                : Assembly.Load(assembly);
            return (T)Activator.CreateInstance(asm.GetType(typeName, true));
        }
    }

    public static class GuidGenerator
    {
        public static Guid Next()
        {
            return Guid.NewGuid();
        }
    }

    public static class ZipHelper
    {
        public static void ZipFile(string zipFileName, string fileName, string entryName, bool append, bool deleteSource)
        {
            using (ZipArchive zip = System.IO.Compression.ZipFile.Open(zipFileName, append ? ZipArchiveMode.Update : ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(fileName, entryName ?? Path.GetFileName(fileName));
            }
            if (deleteSource)
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Extracts every entry into folder and returns the paths written.
        /// </summary>
        public static List<string> ExtractZipFile(string zipFileName, string folder, bool overwrite)
        {
            var result = new List<string>();
            using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(zipFileName))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = Path.Combine(folder, entry.FullName);
                    entry.ExtractToFile(path, overwrite);
                    result.Add(path);
                }
            }
            return result;
        }
    }

    public static class RemotingHelper
    {
        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(RemotingHelper));

        /// <summary>
        /// There is no .NET Remoting here: the registration is only logged.
        /// </summary>
        public static void RegisterSingletonObjectForUsingThroughIpc<T, I>(int id)
        {
            logWrapper.Log.InfoFormat("IPC registration of {0} as {1} (plug-in {2}) skipped: no .NET Remoting here", typeof(T).Name, typeof(I).Name, id);
        }
    }
}
