/*
 * Creates, refreshes and deletes test patients cloned from the patients that DexcomUtils lists.
 * Each generator clones a source patient's data and context XML, gives the copy new ids, a serial
 * number and TEST- names, filters or time-shifts its readings by a gap, and saves both documents.
 * Test copies are told apart from real patients by the "{AAAA" start of their id, which every
 * public method filters on. Update later pulls more readings from the source named by the copy's
 * OriginalId. The public methods are static and synchronized, so they lock the class type and
 * never run at the same time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using log4net;
using MonitorCommon.Annotations;
using MonitorCommon.Data;
using MonitorCommon.Dexcom;
using MonitorCommon.Xml;
using ComLib.Xml;
using MonitorCommon.Parser;

namespace Dashboard {
    public class MergingTool {
        #region Constructors and Fields

        /// <summary>
        /// Replaces the first four characters of each new GUID. Together with the opening brace, it
        /// gives the "{AAAA" start that the filters test for.
        /// </summary>
        private const string Prefix = "AAAA";

        private static readonly ILog Log = LogManager.GetLogger(typeof(MergingTool));
        /// <summary>
        /// Every use of this field is inside a synchronized method, so those calls are serialized.
        /// </summary>
        private static Random random = new Random();

        private class TestPair {
            #region Constructors and Fields

            public TestPair(string patientId, PatientContext patientContext, PatientAppData patientData) {
                PatientId = patientId;
                PatientContext = patientContext;
                PatientData = patientData;
            }

            /// <summary>
            /// UsedImplicitly keeps the unused-member warning quiet, because no code in this
            /// project reads this property.
            /// </summary>
            private string PatientId { [UsedImplicitly] get; set; }

            private PatientContext PatientContext {get; set;}

            private PatientAppData PatientData { get; set; }

            #endregion

            #region Methods

            /// <summary>
            /// The data file is written before the context file. If the second save throws, the
            /// data file is already on disk.
            /// </summary>
            public void Save() {
                DexcomUtils.save(PatientData);
                DexcomUtils.save(PatientContext);
            }

            #endregion
        }

        #endregion

        #region Public Methods

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void GenerateTestFiles(int number, TimeSpan gap) {
            List<PatientFile> patientFiles = DexcomUtils.GetPatientFiles();
            int counter = 0;
            // Existing test copies are dropped here so that copies are never cloned again.
            patientFiles.RemoveAll(file => file.Id.StartsWith("{AAAA"));

            try {
                // The outer loop repeats passes over the sources until number copies exist, so one
                // source can be cloned several times, each time with a new id. With 3 sources and
                // number 7, the passes make 3, 3 and 1 copies.
                while (counter < number && patientFiles.Count > 0) {
                    foreach (var patientFile in patientFiles) {
                        if (counter >= number) {
                            break;
                        }
                        var testPair = Generate(XmlUtils.LoadXMLFromFile(patientFile.DataFile.FullName), XmlUtils.LoadXMLFromFile(patientFile.ContextFile.FullName), gap);
                        testPair.Save();
                        counter++;
                    }
                }

            } catch (Exception e) {
                // The try wraps the whole batch, so the first failure stops generation, and copies
                // saved before it stay on disk.
                Log.Error("Can't generate test patients", e);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void GenerateActualTestFiles(int number, TimeSpan gap) {
            List<PatientFile> patientFiles = DexcomUtils.GetPatientFiles();
            int counter = 0;
            patientFiles.RemoveAll(file => file.Id.StartsWith("{AAAA"));

            try {
                while (counter < number && patientFiles.Count > 0) {
                    foreach (var patientFile in patientFiles) {
                        if (counter >= number) {
                            break;
                        }
                        var testPair = GenerateActual(XmlUtils.LoadXMLFromFile(patientFile.DataFile.FullName), XmlUtils.LoadXMLFromFile(patientFile.ContextFile.FullName), gap);
                        testPair.Save();
                        counter++;
                    }
                }

            } catch (Exception e) {
                Log.Error("Can't generate test patients", e);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveTestFiles() {
            var patientFiles = GetTestPatientFiles();

            foreach (var file in patientFiles) {
                try {
                    // This check repeats the filter in GetTestPatientFiles before anything is
                    // deleted.
                    if (file.Id.StartsWith("{AAAA")) {
                        // If deleting the context file throws, that patient's data file is kept
                        // and the loop moves on to the next file.
                        file.ContextFile.Delete();
                        file.DataFile.Delete();
                    }
                } catch (Exception e) {
                    Log.Error("Can't delete test file", e);
                }
            }
        }

        /// <summary>
        /// The copy's lists are replaced, not appended to, with the source's entries up to the
        /// copy's last glucose time plus shift. Repeated calls therefore advance the copy one shift
        /// at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Update(TimeSpan shift) {
            long timestamp = DateTime.Now.Ticks;

            var patientFiles = GetTestPatientFiles();

            foreach (var patientFile in patientFiles) {
                try {
                    var patientData = DexcomUtils.GetAppData(patientFile.Id, true);
                    var patientContext = DexcomUtils.GetPatientContext(patientFile.Id, true);

                    if (patientContext == null) {
                        continue;
                    }

                    var patientSourceData = DexcomUtils.GetAppData(patientContext.OriginalId, true);

                    if (patientSourceData == null || patientData == null) {
                        continue;
                    }

                    var patientGlucoseDataArray = patientData.GlucoseDataArray.GlucoseData;
                    // Last() takes the final element as the latest time. It throws on an empty
                    // list, and the catch logs the error for this patient only. Example: a last
                    // reading at 12:00 with a 5-minute shift copies source readings up to 12:05.
                    var lastTime = patientGlucoseDataArray.Last().InternalTime;
                    lastTime = lastTime + shift;

                    var sourceGlucoseDataArray = patientSourceData.GlucoseDataArray.GlucoseData;
                    var sourceGlucoseDatas = sourceGlucoseDataArray.ToList();
                    sourceGlucoseDatas.ForEach(data => data.DeviceId = new Guid(patientContext.LastDeviceId));
                    // Glucose readings at exactly lastTime are kept, while meter and event entries
                    // below must be strictly earlier.
                    sourceGlucoseDatas.RemoveAll(data => lastTime < data.InternalTime);
                    patientData.GlucoseDataArray.GlucoseData = sourceGlucoseDatas.AsReadOnly();

                    patientSourceData.MeterDataCollection.MeterData.ForEach(data => data.DeviceId = patientContext.LastDeviceId);
                    patientSourceData.EventDataCollection.EventData.ForEach(data => data.DeviceId = patientContext.LastDeviceId);
                    patientData.MeterDataCollection.MeterData = patientSourceData.MeterDataCollection.MeterData.Where(data => data.InternalTime < lastTime).ToList();
                    patientData.EventDataCollection.EventData = patientSourceData.EventDataCollection.EventData.Where(data => data.InternalTime < lastTime).ToList();

                    DexcomUtils.save(patientData);
                } catch (Exception e) {
                    Log.Error("Can't update " + patientFile.Id, e);
                }
            }

            Log.Info("At: " + (DateTime.Now - new DateTime(timestamp)).TotalSeconds);
        }

        #endregion

        #region Methods

        private static List<PatientFile> GetTestPatientFiles() {
            var patientFiles = DexcomUtils.GetPatientFiles();
            patientFiles.RemoveAll(file => !file.Id.StartsWith("{AAAA"));
            return patientFiles;
        }

        /// <summary>
        /// Keeps the source's readings at their own times but drops those newer than gap, so the
        /// copy ends roughly gap before now.
        /// </summary>
        private static TestPair Generate(XmlDocument originAppXml, XmlDocument originContextXml, TimeSpan gap) {
            var testPatientData = (XmlDocument)originAppXml.Clone();
            var testPatientContext = (XmlDocument)originContextXml.Clone();
            var patientContext = new PatientContext(testPatientContext);
            var patientData = new PatientAppData(testPatientData);

            var originalId = patientContext.Id;
            
            // A GUID string has 36 characters. Replacing its first four with the prefix keeps that
            // length, and the braces make it match the "{AAAA" filters.
            var newId = Guid.NewGuid().ToString().ToUpper();
            newId = Prefix + newId.Substring(Prefix.Length);
            var id = "{" + newId + "}";

            string deviceId = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            // Random.Next excludes its upper bound, so the number runs from 100000 to 999998 and
            // always has six digits.
            string serialNumber = "SM" + random.Next(100000, 999999);

            patientContext.Id = id;
            patientContext.CacheId = Guid.NewGuid().ToString().ToUpper();
            patientContext.LastDeviceId = deviceId;
            patientContext.LastSerialNumber = serialNumber;
            patientContext.OriginalId = originalId;

            patientContext.PatientInformation.Id = id;
            patientContext.PatientInformation.FirstName = "TEST-" + patientContext.PatientInformation.FirstName;
            patientContext.PatientInformation.LastName = "TEST-" + patientContext.PatientInformation.LastName;

            patientContext.PatientSettings.Id = id;

            patientData.Id = id;

            var time = DateTime.UtcNow;

            var glucoseDataList = patientData.GlucoseDataArray.GlucoseData.ToList();

            foreach (var data in glucoseDataList) {
                data.DeviceId = new Guid(deviceId);
            }

            // A glucose reading exactly gap old survives this filter, but a meter or event entry
            // of the same age is dropped below, because those filters need ages strictly greater
            // than gap.
            glucoseDataList.RemoveAll(data => time - data.InternalTime < gap);
            patientData.GlucoseDataArray.GlucoseData = glucoseDataList.AsReadOnly();

            patientData.MeterDataCollection.MeterData.ForEach(data => 
            { 
                data.DeviceId = deviceId;
            });
            patientData.MeterDataCollection.MeterData = patientData.MeterDataCollection.MeterData.Where(data => time - data.InternalTime > gap).ToList();

            patientData.EventDataCollection.EventData.ForEach(data => 
            {
                data.DeviceId = deviceId;
            });
            patientData.EventDataCollection.EventData = patientData.EventDataCollection.EventData.Where(data => time - data.InternalTime > gap).ToList();

            return new TestPair(id, patientContext, patientData);
        }

        /// <summary>
        /// Moves the last gap of glucose readings so they end at the current time and shifts their
        /// values by a random direction.
        /// </summary>
        private static TestPair GenerateActual(XmlDocument originAppXml, XmlDocument originContextXml, TimeSpan gap) {
            var testPatientData = (XmlDocument)originAppXml.Clone();
            var testPatientContext = (XmlDocument)originContextXml.Clone();
            var patientContext = new PatientContext(testPatientContext);
            var patientData = new PatientAppData(testPatientData);

            var originalId = patientContext.Id;

            var newId = Guid.NewGuid().ToString().ToUpper();
            newId = Prefix + newId.Substring(Prefix.Length);
            var id = "{" + newId + "}";

            string deviceId = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            string serialNumber = "SM" + random.Next(100000, 999999);

            patientContext.Id = id;
            patientContext.CacheId = Guid.NewGuid().ToString().ToUpper();
            patientContext.LastDeviceId = deviceId;
            patientContext.LastSerialNumber = serialNumber;
            patientContext.OriginalId = originalId;

            patientContext.PatientInformation.Id = id;
            patientContext.PatientInformation.FirstName = "TEST-" + patientContext.PatientInformation.FirstName;
            patientContext.PatientInformation.LastName = "TEST-" + patientContext.PatientInformation.LastName;

            patientContext.PatientSettings.Id = id;

            patientData.Id = id;

            var time = DateTime.UtcNow;

            foreach (var data in patientData.MeterDataCollection.MeterData) {
                data.DeviceId = deviceId;
            }
            // Meter and event entries are filtered by their age from now and are not time-shifted,
            // unlike the glucose readings.
            patientData.MeterDataCollection.MeterData = patientData.MeterDataCollection.MeterData.Where(data => time - data.InternalTime > gap).ToList();

            foreach (var data in patientData.EventDataCollection.EventData) {
                data.DeviceId = deviceId;
            }
            patientData.EventDataCollection.EventData = patientData.EventDataCollection.EventData.Where(data => time - data.InternalTime > gap).ToList();

            var glucoseDatas = patientData.GlucoseDataArray.GlucoseData.ToList();
            // Max throws on an empty list, and that error reaches the caller's catch and ends the
            // batch.
            var max = glucoseDatas.Max(data => data.InternalTime);
            // The window is measured back from the newest reading, not from now.
            glucoseDatas = glucoseDatas.Where(data => max - data.InternalTime < gap).ToList();

            var newGlucoseDatas = new List<GlucoseData>();
            // Next(0, 3) returns 0, 1 or 2, so up is chosen only on 2.
            bool up = random.Next(0, 3) > 1;
            glucoseDatas.ForEach(data => {
                data.DeviceId = new Guid(deviceId);
                // Each reading keeps its distance from the newest one. With max at 10:00, a
                // reading at 09:30 and now at 15:00, the reading moves to 14:30.
                data.InternalTime = time - (max - data.InternalTime);
                data.DisplayTime = data.InternalTime;

                if (up) {
                    data.Value += 100;
                } else {
                    data.Value -= 50;
                }

                // For example, 30 minus 50 gives -20, which is stored as 31.
                if (data.Value < 0) {
                    data.Value = 31;
                }

                newGlucoseDatas.Add(data);
            });

            patientData.GlucoseDataArray.GlucoseData = newGlucoseDatas.AsReadOnly();

            return new TestPair(id, patientContext, patientData);
        }

        #endregion

    }
}
