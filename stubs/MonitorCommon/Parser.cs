// Stand-in for MonitorCommon.Parser from the MonitorCommon library, which no registry serves.
using System;
using System.Xml;
using MonitorCommon.Xml;

namespace MonitorCommon.Parser {
    /// <summary>
    /// A record of a patient's data. InternalTime is UTC.
    /// </summary>
    public abstract class DataRecord : XmlView {
        protected DataRecord(XmlElement element) : base(element) {
        }

        public DateTime InternalTime {
            get { return GetTime(XmlDateTimeSerializationMode.Utc); }
            set { SetTime(value, XmlDateTimeSerializationMode.Utc); }
        }
    }

    public class GlucoseData : DataRecord {
        public GlucoseData(XmlElement element) : base(element) {
        }

        public Guid DeviceId {
            get { return new Guid(Get()); }
            set { Set(value.ToString("B").ToUpper()); }
        }

        public DateTime DisplayTime {
            get { return GetTime(XmlDateTimeSerializationMode.RoundtripKind); }
            set { SetTime(value, XmlDateTimeSerializationMode.RoundtripKind); }
        }

        public short Value {
            get { return XmlConvert.ToInt16(Get()); }
            set { Set(XmlConvert.ToString(value)); }
        }
    }

    public class MeterData : DataRecord {
        public MeterData(XmlElement element) : base(element) {
        }

        public string DeviceId {
            get { return Get(); }
            set { Set(value); }
        }
    }

    public class EventData : DataRecord {
        public EventData(XmlElement element) : base(element) {
        }

        public string DeviceId {
            get { return Get(); }
            set { Set(value); }
        }
    }
}
