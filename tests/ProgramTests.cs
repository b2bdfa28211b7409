/*
 * Drives Program.Main end to end against real files. Each test seeds Ann's and Bob's files with
 * records timed from one captured instant, runs a job, then reads the XML back directly. Test
 * patients are found by their ID prefix. A snapshot taken in the constructor lets a test check
 * that the seeded files were never rewritten. The asserted counts follow from the schedule in
 * Store and the GAP or SHIFT given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Dashboard.Tests {
    /// <summary>
    /// Runs each job as the start does, on a patient folder of its own that holds two stored
    /// patients. One class, since all of them share the folder variable.
    /// </summary>
    public class ProgramTests : IDisposable {
        /// <summary>
        /// Source patient IDs, which each test patient must name in its OriginalId.
        /// </summary>
        private const string Ann = "{11111111-0000-0000-0000-000000000001}";
        private const string Bob = "{22222222-0000-0000-0000-000000000002}";
        private const string StoredDevice = "{33333333-0000-0000-0000-000000000003}";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh random folder,
        /// which Dispose deletes with all its files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Seeded times are offsets from this one instant, so the gap and shift arithmetic behind
        /// the asserted counts is exact.
        /// </summary>
        private readonly DateTime now = DateTime.UtcNow;
        /// <summary>
        /// A map from path to text of the two seeded patients, taken before any job runs.
        /// </summary>
        private readonly Dictionary<string, string> stored;

        public ProgramTests() {
            // DexcomUtils reads this variable on every path lookup, so every job run in this test
            // works in the temporary folder.
            Environment.SetEnvironmentVariable("DASHBOARD_PATIENTS", folder);
            Directory.CreateDirectory(folder);
            Store(Ann, "Ann");
            Store(Bob, "Bob");
            stored = Directory.GetFiles(folder).ToDictionary(file => file, File.ReadAllText);
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GenerateMakesTestPatientsWithoutTheLastGap() {
            Assert.Equal(0, Program.Main(new[] { "generate", "3", "2:00" }));

            var contexts = TestContexts();
            // Three test patients come from only two sources, so at least one source is copied
            // twice.
            Assert.Equal(3, contexts.Count);
            foreach (var context in contexts) {
                var id = context.GetAttribute("Id");
                var device = context.GetAttribute("LastDeviceId");
                Assert.Contains(context.GetAttribute("OriginalId"), new[] { Ann, Bob });
                Assert.NotEqual(StoredDevice, device);
                Assert.StartsWith("TEST-", context["PatientInformation"].GetAttribute("LastName"));
                Assert.Equal(id, context["PatientSettings"].GetAttribute("Id"));
                // With GAP 2:00 the copy ends two hours ago: readings at 240, 210, 180, 150 and
                // 120 minutes ago make five, and only the meter record at 180 minutes is in range.
                var data = Data(id);
                Assert.Equal(id, data.GetAttribute("Id"));
                // Readings from 4 hours to 2 hours ago, one meter record and one event, all on the new device.
                Assert.Equal(new[] { 5, 1, 1 }, new[] { "GlucoseData", "MeterData", "EventData" }.Select(name => Records(data, name).Count));
                Assert.All(Records(data, "GlucoseData").Concat(Records(data, "MeterData")), record => Assert.Equal(device, record.GetAttribute("DeviceId")));
            }
            AssertStoredUnchanged();
        }

        [Fact]
        public void GenerateActualMovesTheLastGapOfReadingsToNow() {
            Assert.Equal(0, Program.Main(new[] { "generate-actual", "2", "1:00" }));

            var contexts = TestContexts();
            Assert.Equal(2, contexts.Count);
            foreach (var context in contexts) {
                var data = Data(context.GetAttribute("Id"));
                var glucose = Records(data, "GlucoseData");
                var values = glucose.Select(record => short.Parse(record.GetAttribute("Value"))).ToArray();
                // Either pair is accepted, and the values read become the failure message; the
                // stored newest two are 101 and 100.
                Assert.True(values.SequenceEqual(new short[] { 201, 200 }) || values.SequenceEqual(new short[] { 51, 50 }), string.Join(",", values));
                var newest = XmlConvert.ToDateTime(glucose.Last().GetAttribute("InternalTime"), XmlDateTimeSerializationMode.Utc);
                // InRange is inclusive, so the newest time must lie between the fixture's now and
                // the moment the job finished.
                Assert.InRange(newest, now, DateTime.UtcNow);
                Assert.Equal(3, Records(data, "MeterData").Count);
            }
            AssertStoredUnchanged();
        }

        [Fact]
        public void RemoveDeletesOnlyTestPatients() {
            Program.Main(new[] { "generate", "2", "2:00" });

            Assert.Equal(0, Program.Main(new[] { "remove" }));

            // GetFiles gives no set order, so both lists are sorted; equality means every test
            // file is gone and no stored file was removed.
            Assert.Equal(stored.Keys.OrderBy(file => file), Directory.GetFiles(folder).OrderBy(file => file));
            AssertStoredUnchanged();
        }

        [Fact]
        public void UpdateCatchesUpWithTheSourceUpToTheShift() {
            Program.Main(new[] { "generate", "2", "2:00" });

            // The counts below put the cutoff 90 minutes ago, 30 past the 2:00 gap: the reading at
            // 90 minutes joins the five, making six, and the meter record at 100 minutes joins the
            // one at 180, making two.
            Assert.Equal(0, Program.Main(new[] { "update", "0:30" }));

            foreach (var context in TestContexts()) {
                var data = Data(context.GetAttribute("Id"));
                // The reading at the cutoff is kept; the meter record at the cutoff is not.
                Assert.Equal(6, Records(data, "GlucoseData").Count);
                Assert.Equal(2, Records(data, "MeterData").Count);
                // Every copied record is on the test device, not the source's.
                Assert.All(new[] { "GlucoseData", "MeterData", "EventData" }.SelectMany(name => Records(data, name)), record => Assert.Equal(context.GetAttribute("LastDeviceId"), record.GetAttribute("DeviceId")));
            }
            AssertStoredUnchanged();
        }

        [Fact]
        public void UpdateSkipsATestPatientWhoseSourceIsGone() {
            Program.Main(new[] { "generate", "2", "2:00" });
            // Single requires exactly one test patient from Bob; First only needs one from Ann.
            var orphan = TestContexts().First(context => context.GetAttribute("OriginalId") == Ann).GetAttribute("Id");
            var before = Data(orphan).OuterXml;
            // Only Ann's data file goes; AssertStoredUnchanged is not called afterwards since it
            // is deleted on purpose.
            File.Delete(Path.Combine(folder, Ann + ".data.xml"));

            Assert.Equal(0, Program.Main(new[] { "update", "0:30" }));

            // The orphan's data stays identical while the other patient is still updated, so one
            // missing source does not stop the job.
            Assert.Equal(before, Data(orphan).OuterXml);
            var other = TestContexts().Single(context => context.GetAttribute("OriginalId") == Bob).GetAttribute("Id");
            Assert.Equal(6, Records(Data(other), "GlucoseData").Count);
        }

        [Fact]
        public void GenerateEndsWithoutTestPatientsWhenNoSourceCanBeRead() {
            foreach (var file in Directory.GetFiles(folder, "*.data.xml")) {
                // Both sources exist but no data file parses; the job must still return 0 and
                // write no test patient.
                File.WriteAllText(file, "not xml");
            }
            Assert.Equal(0, Program.Main(new[] { "generate", "2", "2:00" }));
            Assert.Empty(TestContexts());

            foreach (var file in Directory.GetFiles(folder)) {
                File.Delete(file);
            }
            Assert.Equal(0, Program.Main(new[] { "generate", "2", "2:00" }));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void UnreadableArgumentsPrintUsageAndFail() {
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { "update", "soon" }));
            Assert.Equal(1, Program.Main(new[] { "copy" }));
        }

        /// <summary>
        /// Readings every 30 minutes over the last 4 hours, the newest worth 100 and each older one
        /// 1 more; meter records 3 hours, 100, 90 and 45 minutes ago; an event 3 hours ago.
        /// </summary>
        private void Store(string id, string name) {
            // i runs from 8 down to 0, so the nine readings go in time order from 240 minutes ago
            // with value 108 to now with value 100.
            var glucose = Enumerable.Range(0, 9).Reverse().Select(i => Record("GlucoseData", -30 * i, "Value=\"" + (100 + i) + "\""));
            var meter = new[] { -180, -100, -90, -45 }.Select(minutes => Record("MeterData", minutes, "Value=\"110\""));
            File.WriteAllText(Path.Combine(folder, id + ".context.xml"),
                "<PatientContext Id=\"" + id + "\" CacheId=\"C\" LastDeviceId=\"" + StoredDevice + "\" LastSerialNumber=\"SM123456\">" +
                "<PatientInformation Id=\"" + id + "\" FirstName=\"" + name + "\" LastName=\"Lee\" /><PatientSettings Id=\"" + id + "\" /></PatientContext>");
            File.WriteAllText(Path.Combine(folder, id + ".data.xml"),
                "<PatientAppData Id=\"" + id + "\"><GlucoseDataArray>" + string.Concat(glucose) + "</GlucoseDataArray>" +
                "<MeterDataCollection>" + string.Concat(meter) + "</MeterDataCollection>" +
                "<EventDataCollection>" + Record("EventData", -180, "EventType=\"Carbs\" Value=\"40\"") + "</EventDataCollection></PatientAppData>");
        }

        private string Record(string name, int minutes, string rest) {
            var time = XmlConvert.ToString(now.AddMinutes(minutes), XmlDateTimeSerializationMode.Utc);
            return "<" + name + " DeviceId=\"" + StoredDevice + "\" InternalTime=\"" + time + "\" DisplayTime=\"" + time + "\" " + rest + " />";
        }

        private List<XmlElement> TestContexts() {
            // Matches only files whose ID starts with {AAAA, the prefix expected of every
            // generated patient; the seeded IDs never match it.
            return Directory.GetFiles(folder, "{AAAA*.context.xml").Select(Load).ToList();
        }

        private XmlElement Data(string id) {
            return Load(Path.Combine(folder, id + ".data.xml"));
        }

        private static XmlElement Load(string path) {
            var document = new XmlDocument();
            document.Load(path);
            return document.DocumentElement;
        }

        private static List<XmlElement> Records(XmlElement data, string name) {
            // GetElementsByTagName searches all descendants, so counts cover the whole data file,
            // whichever collection holds the records.
            return data.GetElementsByTagName(name).Cast<XmlElement>().ToList();
        }

        private void AssertStoredUnchanged() {
            foreach (var file in stored) {
                Assert.Equal(file.Value, File.ReadAllText(file.Key));
            }
        }
    }
}
