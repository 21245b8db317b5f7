// Example host: does the plug-in host's part for one Publisher, and types the administration front-end's commands.
using System;
using System.IO;
using System.Reflection;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Integration.Publisher;
using log4net;
using log4net.Config;

namespace PublisherHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The single argument is the settings file path; any other argument count exits with
            // code 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PublisherHost <settings.xml>");
                return 2;
            }
            // Configures log4net with its basic configuration on the entry assembly's repository
            // before any Publisher code logs.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            var publisher = new Publisher { ID = 1 };
            // The settings come from the file's text and are loaded before Start.
            publisher.LoadSettings(File.ReadAllText(args[0]));
            publisher.Start();
            string line;
            // Stops at end of input or on "quit", including when it is surrounded by spaces.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Any exception from a command is printed and the loop goes on; an export or
                // import given too few arguments fails on the array index and is handled here.
                try
                {
                    // Dropping empty entries keeps repeated spaces from producing empty tokens.
                    Execute(publisher, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            // Reached only after the loop ends, so Stop runs once per session.
            publisher.Stop();
            return 0;
        }

        private static void Execute(Publisher publisher, string[] command)
        {
            // A blank line produces no tokens, maps to the empty case and does nothing.
            switch (command.Length == 0 ? string.Empty : command[0])
            {
                case "":
                    break;
                case "lock":
                case "unlock":
                    // Prints the result of SetUserLock, which gets true for "lock" and false for
                    // "unlock".
                    Console.WriteLine(command[0] + ": " + publisher.SetUserLock(command[0] == "lock"));
                    break;
                case "list":
                    // Prints one tab-separated line per record: organization, file name, size and
                    // description.
                    foreach (ExportImportDataRecord record in publisher.GetLastDataDescription())
                    {
                        Console.WriteLine("{0}\t{1}\t{2}\t{3}", record.OrganizationID, record.FileName, record.FileSize, record.Description);
                    }
                    break;
                case "export":
                    // command[1] is the organization identifier and command[2] is the output path.
                    byte[] data = publisher.GetLastData(command[1]);
                    if (data == null)
                    {
                        Console.WriteLine("export: no data for " + command[1]);
                        break;
                    }
                    File.WriteAllBytes(command[2], data);
                    Console.WriteLine("export: {0} bytes written to {1}", data.Length, command[2]);
                    break;
                case "import":
                    CryptoContainerInfo info;
                    string error, description;
                    // The container is read and checked before anything is handed to the
                    // publisher.
                    if (!CryptoContainerHelper.ReadContainer(command[1], out info, out error))
                    {
                        Console.WriteLine("import: " + error);
                    }
                    else if (!publisher.DataCanBeProcessed(info, out description))
                    {
                        Console.WriteLine("import: the data can't be processed here");
                    }
                    else
                    {
                        Console.WriteLine("import: " + description);
                        // Hands over the raw bytes of the whole file, read again from disk.
                        publisher.SetLastData(File.ReadAllBytes(command[1]));
                        Console.WriteLine("import: done");
                    }
                    break;
                case "test":
                    publisher.Test();
                    Console.WriteLine("test: done");
                    break;
                default:
                    // Any unknown command prints this list of commands.
                    Console.WriteLine("commands: lock, unlock, list, export <org> <file>, import <file>, test, quit");
                    break;
            }
        }
    }
}
