/*
 * Runs the uploader and downloader example jobs once over FTP and once over WebDAV, against a
 * server process started on a loopback port by RemoteServer. Each test first points the example
 * settings at that server through RemoteServer.Through and then, through Rig.Start, builds Nodes
 * whose Check calls drive single passes at fixed times. The assertions then inspect the server's
 * folder directly, so they see the containers, lock files and response files the jobs leave
 * behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
    /// <summary>
    /// The example's jobs against a real FTP server (FTPHelper) and a real WebDAV server (HTTPHelper) on loopback.
    /// </summary>
    public class RemoteServerTests : IDisposable
    {
        /// <summary>
        /// A new Rig per test instance, so every test case works in its own temporary root, and
        /// Dispose removes it afterwards.
        /// </summary>
        private readonly Rig rig = new Rig();

        public void Dispose()
        {
            rig.Dispose();
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("http")]
        public void JobsRunThroughTheServerWithItsLogin(string protocol)
        {
            // The server serves the rig's "server" folder, so the uploader's output can be checked
            // under server.Root.
            using (var server = new RemoteServer(protocol, rig["server"]))
            {
                rig.Write("source/data.xml", "v1");
                rig.Write("dat/news.dat", "news");
                Func<string, string> through = server.Through();
                // Applied after Through, this moves the remote address into a "base/" subfolder
                // and cuts the example's attemptCount from 2 to 1.
                Func<string, string> underBase = s => through(s).Replace(server.Address, server.Address + "base/").Replace("attemptCount=\"2\"", "attemptCount=\"1\"");
                // An empty read lock already sits beside org2's container before the upload; the
                // assertion below expects the container to be written anyway.
                rig.Write("server/base/org2/braratroData_org2.xml.rl", string.Empty); // stale locks of an interrupted run
                Node uploader = rig.Start("uploader", underBase);
                uploader.Check(Rig.T0);
                Assert.True(File.Exists(Path.Combine(server.Root, "base", "org2", "braratroData_org2.xml")));
                // The upload pass leaves no operation pending.
                Assert.False(uploader.Publisher.GetLocalState<WorkerLocalState>().NeedDoOperation);

                // A write lock is placed beside org1's container; the downloader still delivers
                // "v1" for org1 below.
                rig.Write("server/base/org1/braratroData_org1.xml.wl", string.Empty);
                Node downloader = rig.Start("downloader", underBase);
                downloader.Check(Rig.T0);
                Assert.Equal("v1", File.ReadAllText(rig["out/braratroData_org1.xml"]));
                Assert.Equal("news", File.ReadAllText(rig["out/news.dat"]));
                // The output is deleted, so the next pass shows whether org1 is fetched again.
                File.Delete(rig["out/braratroData_org1.xml"]);

                // One minute later org1's output stays absent while org2 and news.dat remain, and
                // exactly one response file has reached the server's org1 folder.
                downloader.Check(Rig.T0.AddMinutes(1));
                Assert.Equal(new[] { "braratroData_org2.xml", "news.dat" }, Directory.GetFiles(rig["out"]).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Single(Directory.GetFiles(Path.Combine(server.Root, "base", "org1"), "rs.dat.*.FileDataProcessor"));

                // The uploader's next pass takes the responses, leaving no "rs.*" file in org1.
                uploader.Check(Rig.T0.AddMinutes(1));
                Assert.Empty(Directory.GetFiles(Path.Combine(server.Root, "base", "org1"), "rs.*"));
            }
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("http")]
        public void WrongPasswordFailsAndLeavesTheOperationPending(string protocol)
        {
            // The uploader runs first with the correct login, so a container exists when the
            // downloader tries.
            using (var server = new RemoteServer(protocol, rig["server"]))
            {
                rig.Write("source/data.xml", "v1");
                rig.Start("uploader", server.Through()).Check(Rig.T0);
                Func<string, string> wrongPassword = server.Through("wrong");
                // The downloader gets the wrong password, only org1 and a single attempt, which
                // keeps this pass short.
                Node downloader = rig.Start("downloader", s => wrongPassword(s)
                    .Replace("organizationIDs=\"org1;org2\"", "organizationIDs=\"org1\"").Replace("attemptCount=\"2\"", "attemptCount=\"1\""));

                downloader.Check(Rig.T0);

                // The failed login leaves the download pending and writes nothing to the output
                // folder.
                Assert.True(downloader.Publisher.GetLocalState<DownloaderLocalState>().NeedDoOperation);
                Assert.Empty(Directory.GetFileSystemEntries(rig["out"]));
            }
        }
    }
}
