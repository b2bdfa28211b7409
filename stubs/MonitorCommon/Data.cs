// Stand-in for MonitorCommon.Data from the MonitorCommon library, which no registry serves.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using MonitorCommon.Parser;
using MonitorCommon.Xml;

namespace MonitorCommon.Data {
    /// <summary>
    /// The two files of one stored patient.
    /// </summary>
    public class PatientFile {
        public string Id { get; set; }

        public FileInfo ContextFile { get; set; }

        public FileInfo DataFile { get; set; }
    }

    public class PatientContext : XmlView {
        public PatientContext(XmlDocument document) : base(document.DocumentElement) {
        }

        public string Id { get { return Get(); } set { Set(value); } }

        public string CacheId { get { return Get(); } set { Set(value); } }

        public string LastDeviceId { get { return Get(); } set { Set(value); } }

        public string LastSerialNumber { get { return Get(); } set { Set(value); } }

        public string OriginalId { get { return Get(); } set { Set(value); } }

        public PatientInformation PatientInformation {
            get { return new PatientInformation(Child("PatientInformation")); }
        }

        public PatientSettings PatientSettings {
            get { return new PatientSettings(Child("PatientSettings")); }
        }
    }

    public class PatientInformation : XmlView {
        public PatientInformation(XmlElement element) : base(element) {
        }

        public string Id { get { return Get(); } set { Set(value); } }

        public string FirstName { get { return Get(); } set { Set(value); } }

        public string LastName { get { return Get(); } set { Set(value); } }
    }

    public class PatientSettings : XmlView {
        public PatientSettings(XmlElement element) : base(element) {
        }

        public string Id { get { return Get(); } set { Set(value); } }
    }

    public class PatientAppData : XmlView {
        public PatientAppData(XmlDocument document) : base(document.DocumentElement) {
        }

        public string Id { get { return Get(); } set { Set(value); } }

        public GlucoseDataArray GlucoseDataArray {
            get { return new GlucoseDataArray(Child("GlucoseDataArray")); }
        }

        public MeterDataCollection MeterDataCollection {
            get { return new MeterDataCollection(Child("MeterDataCollection")); }
        }

        public EventDataCollection EventDataCollection {
            get { return new EventDataCollection(Child("EventDataCollection")); }
        }
    }

    public class GlucoseDataArray : XmlView {
        public GlucoseDataArray(XmlElement element) : base(element) {
        }

        public ReadOnlyCollection<GlucoseData> GlucoseData {
            get { return Records("GlucoseData", element => new GlucoseData(element)).AsReadOnly(); }
            set { Replace("GlucoseData", value); }
        }
    }

    public class MeterDataCollection : XmlView {
        public MeterDataCollection(XmlElement element) : base(element) {
        }

        public List<MeterData> MeterData {
            get { return Records("MeterData", element => new MeterData(element)); }
            set { Replace("MeterData", value); }
        }
    }

    public class EventDataCollection : XmlView {
        public EventDataCollection(XmlElement element) : base(element) {
        }

        public List<EventData> EventData {
            get { return Records("EventData", element => new EventData(element)); }
            set { Replace("EventData", value); }
        }
    }
}
