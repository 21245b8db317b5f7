/*
 * Exercises each job of the example settings against a local shared folder under the Rig root:
 * upload, download, responses, common .dat files, manual export and import, scheduling and
 * retries. Most tests build Nodes and call Check at explicit times measured from Rig.T0, so the
 * schedule, the lock files and the retry delays can be driven and timed precisely. One test
 * instead runs the Publisher's own thread and polls for its output. The uploader writes containers
 * to remote/<org>, and the downloader writes its results to "out".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
    /// <summary>
    /// Every job of the example host's settings, over the shared folder they name.
    /// </summary>
    public class SharedFolderJobTests : IDisposable
    {
        private readonly Rig rig = new Rig();

        public void Dispose()
        {
            rig.Dispose();
        }

        private static string[] Names(string folder, string mask = "*")
        {
            // A missing folder counts as empty, so tests can assert on folders the job may never
            // have created.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, mask).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        [Fact]
        public void UploadSealsTheSourceFileForEachOrganizationAndLeavesNoLock()
        {
            rig.Write("source/data.xml", "<data>42</data>");
            var publisher = new Publisher { ID = 1 };
            publisher.LoadSettings(rig.Settings("uploader"));

            // This test uses the real thread instead of Check, polling for up to 30 seconds until
            // org2's container appears before stopping the Publisher.
            publisher.Start();
            for (var timer = Stopwatch.StartNew(); !File.Exists(rig["remote/org2/braratroData_org2.xml"]) && timer.ElapsedMilliseconds < 30000; Thread.Sleep(100))
            {
            }
            publisher.Stop();

            foreach (string org in new[] { "org1", "org2" })
            {
                Assert.Equal(new[] { "braratroData_" + org + ".xml" }, Names(rig["remote/" + org]));
                CryptoContainerInfo info;
                string error;
                Assert.True(CryptoContainerHelper.ReadContainer(rig["remote/" + org + "/braratroData_" + org + ".xml"], out info, out error), error);
                Assert.Equal("FileUploadPrepareWorker", info.OwnerTypeStr);
                // The container reads back with the uploading worker as owner, and the plain
                // source text does not appear in its data.
                Assert.DoesNotContain("<data>42</data>", Encoding.UTF8.GetString(info.Data));
            }
        }

        [Fact]
        public void WithoutSourceFileNothingIsUploadedAndTheOperationIsDone()
        {
            Node uploader = rig.Start("uploader");

            uploader.Check(Rig.T0);

            Assert.Empty(Names(rig["remote/org1"]));
            // A missing source file is not an error: nothing is written, and the operation is
            // marked done.
            Assert.False(uploader.Publisher.GetLocalState<WorkerLocalState>().NeedDoOperation);
        }

        [Fact]
        public void ChangedContainerIsDownloadedOnceEvenAfterRestart()
        {
            rig.Write("source/data.xml", "v1");
            rig.Start("uploader").Check(Rig.T0);

            rig.Start("downloader").Check(Rig.T0);
            Assert.Equal("v1", File.ReadAllText(rig["out/braratroData_org1.xml"]));
            Assert.Equal("v1", File.ReadAllText(rig["out/braratroData_org2.xml"]));
            File.Delete(rig["out/braratroData_org1.xml"]);

            // A fresh downloader Node on the same folders does not fetch the unchanged container
            // again, even though its output was deleted, and it leaves no write lock behind.
            rig.Start("downloader").Check(Rig.T0.AddMinutes(1));
            Assert.False(File.Exists(rig["out/braratroData_org1.xml"]));
            Assert.Empty(Names(rig["remote/org1"], "*.wl"));
        }

        [Fact]
        public void ReadLockMakesTheDownloaderReportAndTryAgainAtTheNextCheck()
        {
            rig.Write("source/data.xml", "v1");
            rig.Start("uploader").Check(Rig.T0);
            // A read lock is placed beside org1's container, so the downloader must report instead
            // of reading.
            rig.Write("remote/org1/braratroData_org1.xml.rl", string.Empty);
            Node downloader = rig.Start("downloader", s => s.Replace("organizationIDs=\"org1;org2\"", "organizationIDs=\"org1\""));

            downloader.Check(Rig.T0);
            Assert.False(File.Exists(rig["out/braratroData_org1.xml"]));
            // The readme is read in code page 1251 and must contain the error status line.
            Assert.Contains("Статус: Произошла ошибка", File.ReadAllText(rig["out/_readme.txt"], Encoding.GetEncoding(1251)));

            File.Delete(rig["remote/org1/braratroData_org1.xml.rl"]);
            // After the lock is removed, the download succeeds 30 seconds later.
            downloader.Check(Rig.T0.AddSeconds(30));
            Assert.Equal("v1", File.ReadAllText(rig["out/braratroData_org1.xml"]));
        }

        [Fact]
        public void DownloaderSendsAResponseBackThatTheUploaderKeepsUntilAccepted()
        {
            rig.Write("source/data.xml", "v1");
            Node uploader = rig.Start("uploader");
            uploader.Check(Rig.T0);
            Node downloader = rig.Start("downloader");
            downloader.Check(Rig.T0);
            // The first pass queues a response, and the next pass moves it into a single response
            // file on the remote side.
            Assert.False(((Downloader)downloader.Worker).ResponseTransmitter.IsEmpty);
            downloader.Check(Rig.T0.AddSeconds(30));
            Assert.True(((Downloader)downloader.Worker).ResponseTransmitter.IsEmpty);
            Assert.Single(Names(rig["remote/org1"], "rs.dat.*.FileDataProcessor"));

            var offered = new List<PublisherResponse>();
            bool accept = false, fail = false;
            ((Uploader)uploader.Worker).ResponseTransmitter.OnAcceptResponse += (sender, response) =>
            {
                offered.Add(response);
                return fail ? throw new IOException("handler failed") : accept;
            };
            // The response file is taken off the remote folder even though the handler refuses it,
            // so the uploader must keep the response itself.
            uploader.Check(Rig.T0.AddSeconds(30));
            Assert.Empty(Names(rig["remote/org1"], "rs.*"));
            PublisherResponse first = offered.First(r => r.OrgID == "org1");
            Assert.Equal(ResponseType.PacketProcessedSuccessfully, first.ResponseType);
            Assert.Equal("braratroData_org1.xml", first.ContainerName);

            fail = true;
            // A throwing handler and then an accepting one: the same response ID is offered again,
            // so neither the refusal nor the exception lost it.
            uploader.Check(Rig.T0.AddSeconds(35));
            fail = false;
            accept = true;
            offered.Clear();
            uploader.Check(Rig.T0.AddSeconds(40));
            Assert.Contains(offered, r => r.ID == first.ID);

            offered.Clear();
            // Once accepted, the response is not offered again.
            uploader.Check(Rig.T0.AddSeconds(50));
            Assert.Empty(offered);
        }

        [Fact]
        public void CommonDatFilesReachTheDownloadersLocalDir()
        {
            rig.Write("dat/news.dat", "news");

            rig.Start("uploader").Check(Rig.T0);
            // The uploader moves the .dat file from its source folder to remote/org1/RMS.
            Assert.False(File.Exists(rig["dat/news.dat"]));
            Assert.Equal(new[] { "news.dat" }, Names(rig["remote/org1/RMS"]));

            Directory.CreateDirectory(rig["downloader/org1/1/LastDownloaded/news.dat"]); // the download fails: the file stays on the remote resource
            Node downloader = rig.Start("downloader");
            downloader.Check(Rig.T0);
            Assert.Equal(new[] { "news.dat" }, Names(rig["remote/org1/RMS"]));
            Assert.False(File.Exists(rig["out/news.dat"]));

            Directory.Delete(rig["downloader/org1/1/LastDownloaded/news.dat"]);
            downloader.Check(Rig.T0.AddMinutes(1));
            Assert.Equal("news", File.ReadAllText(rig["out/news.dat"]));
            Assert.Empty(Names(rig["remote/org1/RMS"]));
        }

        /// <summary>
        /// Builds an uploader and writes org1's last container to a file; GetLastData is called
        /// only inside the user lock.
        /// </summary>
        private string ExportContainer()
        {
            rig.Write("source/data.xml", "v1");
            Node uploader = rig.Start("uploader");
            Assert.True(uploader.Publisher.SetUserLock(true));
            File.WriteAllBytes(rig["org1.container"], uploader.Publisher.GetLastData("org1"));
            Assert.True(uploader.Publisher.SetUserLock(false));
            return rig["org1.container"];
        }

        [Fact]
        public void AdministratorExportsFromTheUploaderAndImportsIntoTheDownloader()
        {
            rig.Write("source/data.xml", "v1");
            Node uploader = rig.Start("uploader");
            // Outside a user lock the description call throws, and the message is asserted
            // exactly.
            var error = Assert.Throws<BrarovoException>(() => uploader.Publisher.GetLastDataDescription());
            Assert.Equal("This method must be used in user locking block.", error.Message);
            Assert.True(uploader.Publisher.SetUserLock(true));
            List<ExportImportDataRecord> records = uploader.Publisher.GetLastDataDescription();
            Assert.Equal(new[] { "org1", "org2" }, records.Select(r => r.OrganizationID));
            // "2 bytes" is the length of the "v1" source text.
            Assert.StartsWith("data.xml, 2 bytes", records[0].Description);
            string container = ExportContainer();

            Node downloader = rig.Start("downloader");
            Assert.True(downloader.Publisher.SetUserLock(true));
            CryptoContainerInfo info;
            string readError, description;
            Assert.True(CryptoContainerHelper.ReadContainer(container, out info, out readError), readError);
            Assert.True(downloader.Publisher.DataCanBeProcessed(info, out description));
            Assert.StartsWith("data.xml, 2 bytes", description);
            // Importing inside the downloader's user lock writes org1's output directly, with no
            // remote resource involved.
            downloader.Publisher.SetLastData(File.ReadAllBytes(container));
            Assert.Equal("v1", File.ReadAllText(rig["out/braratroData_org1.xml"]));
            Assert.True(downloader.Publisher.SetUserLock(false));
        }

        [Theory]
        [InlineData("key=\"example key\"", "key=\"other key\"")]
        [InlineData("organizationIDs=\"org1;org2\"", "organizationIDs=\"org3\"")]
        public void ImportRefusesAContainerNotMeantForThisDownloader(string setting, string otherSetting)
        {
            string container = ExportContainer();
            // Either a different key or an organization list without org1 must make the downloader
            // reject the container.
            Node downloader = rig.Start("downloader", s => s.Replace(setting, otherSetting));
            Assert.True(downloader.Publisher.SetUserLock(true));
            CryptoContainerInfo info;
            string error, description;
            Assert.True(CryptoContainerHelper.ReadContainer(container, out info, out error), error);

            Assert.False(downloader.Publisher.DataCanBeProcessed(info, out description));
            // Rejection shows in both checks: DataCanBeProcessed returns false, SetLastData
            // throws, and no output is written.
            Assert.ThrowsAny<Exception>(() => downloader.Publisher.SetLastData(File.ReadAllBytes(container)));
            Assert.False(File.Exists(rig["out/braratroData_org1.xml"]));
        }

        [Fact]
        public void OperationRunsAtThePlannedMomentsOnly()
        {
            rig.Write("source/data.xml", "v1");
            Node uploader = rig.Start("uploader");
            uploader.Check(Rig.T0);
            byte[] first = File.ReadAllBytes(rig["remote/org1/braratroData_org1.xml"]);

            // At 59 seconds no new planned moment has passed, so the container bytes stay
            // identical; at one minute a new container is written and the bytes differ.
            uploader.Check(Rig.T0.AddSeconds(59));
            Assert.Equal(first, File.ReadAllBytes(rig["remote/org1/braratroData_org1.xml"]));

            uploader.Check(Rig.T0.AddMinutes(1));
            Assert.NotEqual(first, File.ReadAllBytes(rig["remote/org1/braratroData_org1.xml"]));
        }

        [Fact]
        public void FailingOperationIsTriedAttemptCountTimesAndStaysPending()
        {
            rig.Write("source/data.xml", "v1");
            // A write lock on the remote container makes every upload attempt for org1 fail.
            rig.Write("remote/org1/braratroData_org1.xml.wl", string.Empty);
            Node uploader = rig.Start("uploader", s => s.Replace("organizationIDs=\"org1;org2\"", "organizationIDs=\"org1\"")
                .Replace("attemptCount=\"2\" attemptDelayInMs=\"1000\"", "attemptCount=\"3\" attemptDelayInMs=\"500\""));

            var timer = Stopwatch.StartNew();
            uploader.Check(Rig.T0);
            // Three attempts at 500 ms each give 1500 ms; keeping the time under 2000 ms rules out
            // a fourth attempt.
            Assert.InRange(timer.ElapsedMilliseconds, 1500, 1999); // each failed attempt waits its delay
            Assert.False(File.Exists(rig["remote/org1/braratroData_org1.xml"]));
            Assert.True(uploader.Publisher.GetLocalState<WorkerLocalState>().NeedDoOperation);

            File.Delete(rig["remote/org1/braratroData_org1.xml.wl"]);
            // After the lock is removed, the pending operation completes at the next check.
            uploader.Check(Rig.T0.AddSeconds(30));
            Assert.True(File.Exists(rig["remote/org1/braratroData_org1.xml"]));
            Assert.False(uploader.Publisher.GetLocalState<WorkerLocalState>().NeedDoOperation);
        }

        [Fact]
        public void RemoteOperationIsRetriedAttemptCountTimesThenReportsItsError()
        {
            var settings = new PublisherSettings();
            settings.Load(Rig.Example("uploader").Replace("address=\"/tmp/publisher/remote\"", "address=\"/tmp/publisher/remote\" attemptCount=\"2\" attemptDelayInMs=\"1000\""));
            var protocol = new FSHelper();
            protocol.InitializeProtocol(settings.RemoteResource);
            string error;
            // The DirExists result and error are not checked; only the upload below is asserted.
            protocol.DirExists(rig.Root, out error);

            var timer = Stopwatch.StartNew();
            // Uploading a missing local file fails; the 1000–1999 ms window allows one 1000 ms
            // delay but not two.
            Assert.False(protocol.UploadFile(rig["missing.xml"], "missing.xml.part", out error));
            Assert.InRange(timer.ElapsedMilliseconds, 1000, 1999);
            Assert.Contains("missing.xml", error);
        }
    }
}
