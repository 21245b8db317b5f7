/*
 * Gives each test its own temporary folder tree and builds Publishers from the example settings
 * files copied to the output directory. Rig rewrites the example path prefix to that tree, Node
 * builds and initializes a Publisher without its thread and runs single passes, and RemoteServer
 * starts an external FTP or WebDAV process serving a folder. The order is: create a Rig, write
 * input files with Write, then Start a Node and call Check with explicit times, so each schedule
 * decision depends only on the time passed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Brarovo.Integration.Publisher.Tests
{
    /// <summary>
    /// A temporary root for the example's folders (/tmp/publisher in its settings), and Publishers made from the example settings.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// The fixed base time that every single-pass test measures its later checks from.
        /// </summary>
        public static readonly DateTime T0 = new DateTime(2026, 6, 1, 10, 0, 0);

        /// <summary>
        /// The GUID in the path keeps concurrently running test classes from sharing folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "publisher-tests", Guid.NewGuid().ToString("N"));

        public string this[string relativePath]
        {
            get { return Path.Combine(Root, relativePath); }
        }

        /// <summary>
        /// Reads "&lt;mode&gt;.xml" from the test output directory; "uploader" and "downloader" are
        /// the modes used.
        /// </summary>
        public static string Example(string mode)
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, mode + ".xml"));
        }

        public string Settings(string mode, Func<string, string> edit = null)
        {
            // The edit runs before the path rewrite, so edits can match the example's original
            // "/tmp/publisher/..." text, as Through does.
            return (edit == null ? Example(mode) : edit(Example(mode))).Replace("/tmp/publisher", Root);
        }

        public Node Start(string mode, Func<string, string> edit = null)
        {
            return new Node(Settings(mode, edit));
        }

        public void Write(string relativePath, string text)
        {
            // Creates missing parent folders, so tests can write deep paths such as
            // "server/base/org2/..." in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.WriteAllText(this[relativePath], text);
        }

        public void Dispose()
        {
            // The check covers tests that never wrote a file, in which case Root was never
            // created.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }

    /// <summary>
    /// A Publisher as the host makes it, initialized as its own thread does, with one pass of its main loop at a given time.
    /// </summary>
    internal sealed class Node
    {
        /// <summary>
        /// Initialize and Worker are reached through reflection with these flags because they are
        /// non-public instance members of Publisher.
        /// </summary>
        private const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

        public readonly Publisher Publisher = new Publisher { ID = 1 };

        public readonly WorkerBase Worker;

        /// <summary>
        /// Load, Initialize and LeaveOperation run in this order before the worker is read,
        /// mirroring the setup the Publisher's own thread performs.
        /// </summary>
        public Node(string settingsXml)
        {
            Publisher.LoadSettings(settingsXml);
            typeof(Publisher).GetMethod("Initialize", PRIVATE).Invoke(Publisher, null);
            Publisher.LeaveOperation();
            Worker = (WorkerBase)typeof(Publisher).GetProperty("Worker", PRIVATE).GetValue(Publisher);
        }

        /// <summary>
        /// For each organization, the current organization is set before the worker runs, since the
        /// worker calls use no organization argument; responses are checked before the state, with
        /// the same time.
        /// </summary>
        public void Check(DateTime time)
        {
            foreach (string organizationID in Publisher.OrganizationIDs)
            {
                Publisher.CurrentOrganizationID = organizationID;
                Worker.CheckResponses(time);
                Worker.CheckState(time, Publisher.PublisherSettings.OperationSettings);
            }
        }
    }

    /// <summary>
    /// A real FTP (pyftpdlib) or WebDAV (rclone) server on a free loopback port, serving a folder.
    /// </summary>
    internal sealed class RemoteServer : IDisposable
    {
        public const string USER = "publisher";

        public const string PASSWORD = "secret";

        private readonly Process process;

        private readonly string protocol;

        public readonly string Root;

        public readonly string Address;

        /// <summary>
        /// Picks a free port, starts the server process on it and blocks until the port accepts
        /// connections.
        /// </summary>
        public RemoteServer(string protocol, string root)
        {
            this.protocol = protocol;
            Root = root;
            Directory.CreateDirectory(root);
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released so the server process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = protocol == "ftp"
                ? new ProcessStartInfo("/usr/bin/python3", new List<string> { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-d", root, "-w", "-u", USER, "-P", PASSWORD })
                : new ProcessStartInfo("/usr/bin/rclone", new List<string> { "serve", "webdav", root, "--addr", "127.0.0.1:" + port, "--user", USER, "--pass", PASSWORD });
            start.WorkingDirectory = root;
            // Both streams are redirected and drained by empty handlers, so the child cannot block
            // on a full output pipe.
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Address = protocol + "://127.0.0.1:" + port + "/";
            // Polls every 100 ms; the exception filter stops swallowing connection failures after
            // 10 seconds or once the process has exited, so the SocketException then leaves the
            // constructor.
            for (var timer = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (timer.ElapsedMilliseconds < 10000 && !process.HasExited)
                {
                }
            }
        }

        /// <summary>
        /// Points the example settings at this server.
        /// </summary>
        public Func<string, string> Through(string password = PASSWORD)
        {
            // Replace needs the example's localfs element to match exactly; if it does not, the
            // settings come back unchanged. Passing a different password yields a failing login,
            // as in the wrong-password test.
            return settings => settings.Replace("<remoteResource resourceType=\"localfs\" address=\"/tmp/publisher/remote\"/>",
                "<remoteResource resourceType=\"" + protocol + "\" address=\"" + Address + "\"><accessSettings login=\"" + USER + "\" password=\"" + password + "\"/></remoteResource>");
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes the server started, and the wait ensures
            // the folder is no longer in use when the Rig deletes it.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
