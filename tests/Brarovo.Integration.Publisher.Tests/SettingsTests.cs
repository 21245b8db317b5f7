/*
 * Checks the settings model and the scheduling and lock-name helpers in isolation, without running
 * a worker. The save tests load an enriched example, save it into a fresh document and compare it
 * attribute by attribute, then require a second round trip to reproduce the first exactly. The
 * schedule tests share one CyclicOperation that starts at 10:00 with a 15-minute interval, and the
 * interval tests use a fixed reference time of 13:45:30.
 */
using System;
using System.Linq;
using System.Xml;
using Brarovo.Framework.Common;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Loads the settings and saves them under a new root element, giving the XML the model
        /// would write.
        /// </summary>
        private static XmlDocument SaveLoaded(string settingsXml)
        {
            var settings = new PublisherSettings();
            settings.Load(settingsXml);
            var doc = new XmlDocument();
            settings.Save(doc.AppendChild(doc.CreateElement(SettingsXmlConsts.publisherRootNode)));
            return doc;
        }

        private static string PathOf(XmlNode element)
        {
            // Builds a path such as "/root/child/leaf" from names only, with no position index, so
            // SelectSingleNode on it finds the first element of that name at each level.
            return element.ParentNode is XmlDocument ? "/" + element.Name : PathOf(element.ParentNode) + "/" + element.Name;
        }

        [Theory]
        [InlineData("uploader")]
        [InlineData("downloader")]
        public void SaveKeepsEveryLoadedValue(string mode)
        {
            // Adds every optional attribute the example leaves out (timeouts, retries, proxy,
            // unique names, processor override, expiry), so the comparison covers them too.
            string xml = Rig.Example(mode)
                .Replace("<remoteResource resourceType=\"localfs\" address=\"/tmp/publisher/remote\"/>",
                    "<remoteResource resourceType=\"http\" address=\"http://127.0.0.1:8080/\" connectTimeoutInMs=\"1000\" readTimeoutInMs=\"2000\""
                    + " writeTimeoutInMs=\"3000\" attemptDelayInMs=\"400\" attemptCount=\"5\" entityManager=\"RMS\"><accessSettings login=\"user\" password=\"pass\"/>"
                    + "<proxySettings address=\"127.0.0.1\" port=\"3128\" login=\"proxyUser\" password=\"proxyPass\"/></remoteResource>")
                .Replace("duplexSyncIntervalInMin=\"1\"", "duplexSyncIntervalInMin=\"5\" useUniqueFileNames=\"true\" overridedRelatedProcessorType=\"PublisherHost.FileDataProcessor\"")
                .Replace("<uploaderPrepareWorker ", "<uploaderPrepareWorker uniqueFilesExpiredTimeInDay=\"7\" ");
            var original = new XmlDocument();
            original.LoadXml(xml);

            XmlDocument saved = SaveLoaded(xml);

            // Every attribute of every original element must exist on the saved element at the
            // same path, with a value that matches ignoring case.
            foreach (XmlElement element in original.SelectNodes("//*"))
            {
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    XmlNode savedElement = saved.SelectSingleNode(PathOf(element));
                    Assert.True(savedElement?.Attributes[attribute.Name] != null, PathOf(element) + "/@" + attribute.Name + " is not saved");
                    Assert.Equal(attribute.Value, savedElement.Attributes[attribute.Name].Value, ignoreCase: true);
                }
            }
            // Saving what was saved must reproduce the same XML.
            Assert.Equal(saved.OuterXml, SaveLoaded(saved.OuterXml).OuterXml);
        }

        [Theory]
        [InlineData("modeType", "uploader")]
        [InlineData("resourceType", "localfs")]
        [InlineData("startTime", "01.01.2026 00:00:00")]
        public void UnsupportedValueFailsWithTheSettingsMessage(string attribute, string value)
        {
            // Swaps one known value in the example for a value of the wrong kind; the message must
            // name that attribute and the rejected value.
            string xml = Rig.Example("uploader").Replace(attribute + "=\"" + value + "\"", attribute + "=\"2026-01-01\"");

            var error = Assert.Throws<BrarovoException>(() => new PublisherSettings().Load(xml));

            Assert.Equal(SettingsXmlConsts.GetInvalidArgumentText(attribute, "2026-01-01"), error.Message);
        }

        private static readonly CyclicOperation Schedule = new CyclicOperation(
            new CyclicOperationSettings { StartTime = new DateTime(2026, 6, 1, 10, 0, 0), IntervalInMin = 15 });

        [Theory]
        [InlineData("09:00:00", "10:00:00")]
        [InlineData("10:00:00", "10:15:00")]
        [InlineData("10:20:00", "10:30:00")]
        public void NextTimeIsTheFirstPlannedMomentAfter(string time, string expected)
        {
            // Examples: 09:00 is before the start, so 10:00 is next; at exactly 10:00 the next
            // moment is 10:15, because it must be strictly later; 10:20 gives 10:30.
            Assert.Equal(DateTime.Parse("2026-06-01 " + expected), Schedule.CalcNextTime(DateTime.Parse("2026-06-01 " + time)));
        }

        [Theory]
        [InlineData("10:14:59", "10:15:00", true)]
        [InlineData("10:15:00", "10:29:59", false)]
        [InlineData("09:00:00", "09:59:59", false)]
        [InlineData("10:20:00", "11:00:00", true)]
        public void OperationIsNeededWhenAPlannedMomentFallsAfterTheLastOne(string lastOperation, string checkingDate, bool expected)
        {
            // True when a planned moment lies after the last run and at or before the check: 10:15
            // falls between 10:14:59 and 10:15:00, but no moment lies after 10:15 up to 10:29:59,
            // and none before the 10:00 start.
            Assert.Equal(expected, Schedule.NeedProcess(DateTime.Parse("2026-06-01 " + checkingDate), DateTime.Parse("2026-06-01 " + lastOperation)));
        }

        [Fact]
        public void OperationWithoutIntervalRunsOnceAtItsStart()
        {
            // With no interval set, the only planned moment is the start itself.
            var once = new CyclicOperation(new CyclicOperationSettings { StartTime = Rig.T0 });

            Assert.True(once.NeedProcess(Rig.T0, DateTime.MinValue));
            Assert.False(once.NeedProcess(Rig.T0.AddDays(1), Rig.T0));
        }

        [Theory]
        [InlineData(IntervalMeasureType.Second, "2026-06-15 13:45:28", "2026-06-15 13:45:30")]
        [InlineData(IntervalMeasureType.Minute, "2026-06-15 13:43:00", "2026-06-15 13:45:00")]
        [InlineData(IntervalMeasureType.Hour, "2026-06-15 11:00:00", "2026-06-15 13:00:00")]
        [InlineData(IntervalMeasureType.Day, "2026-06-13 00:00:00", "2026-06-15 00:00:00")]
        [InlineData(IntervalMeasureType.Month, "2026-04-01 00:00:00", "2026-06-01 00:00:00")]
        [InlineData(IntervalMeasureType.Year, "2024-01-01 00:00:00", "2026-01-01 00:00:00")]
        public void IntervalEndsAtTheStartOfItsMeasureAndSpansItsValue(IntervalMeasureType measureType, string low, string high)
        {
            DateTime lowBound, highBound;
            // The reference 13:45:30 is cut down to the start of its unit to give the high bound,
            // and the low bound lies two units earlier: 13:45:00 and 13:43:00 for minutes, 13:00
            // and 11:00 for hours, and the month or year start for the larger units.
            new Interval(new IntervalSettings { MeasureType = measureType, Val = 2 })
                .GetIntervalBounds(DateTime.Parse("2026-06-15 13:45:30"), out lowBound, out highBound);

            Assert.Equal(DateTime.Parse(low), lowBound);
            Assert.Equal(DateTime.Parse(high), highBound);
        }

        [Fact]
        public void LockFilesAreFoundBesideTheirFileWhateverTheCase()
        {
            IFileStateChecker checker = FileStateChecker.Checker;
            // The data file is listed in upper case and its read lock in lower case, so the
            // lookups below must ignore case.
            var files = new[] { new FileInfo("DATA_ORG1.XML", 10, Rig.T0), new FileInfo("data_org1.xml.rl", 0, Rig.T0) };

            Assert.Equal(new[] { "data_org1.xml.rl", "data_org1.xml.wl", "data_org1.xml.part" },
                new[] { checker.GetNameForReadLock("data_org1.xml"), checker.GetNameForWriteLock("data_org1.xml"), checker.GetNameForTemporary("data_org1.xml") });
            // GetFile returns the listed instance itself, not a copy, and Assert.Same checks that.
            Assert.Same(files[0], checker.GetFile(files, "data_org1.xml"));
            Assert.True(checker.FileIsLockForRead(files, "data_org1.xml"));
            Assert.False(checker.FileIsLockForWrite(files, "data_org1.xml"));
            // With only the lock file listed, the data file does not count as present.
            Assert.False(checker.FileIsPresent(files.Skip(1), "data_org1.xml"));
        }
    }
}
