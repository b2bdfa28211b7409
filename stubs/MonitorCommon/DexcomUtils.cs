// Stand-in for MonitorCommon.Dexcom from the MonitorCommon library, which no registry serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ComLib.Xml;
using MonitorCommon.Data;

namespace MonitorCommon.Dexcom {
    /// <summary>
    /// The patient store: a folder named by DASHBOARD_PATIENTS, else Patients in the working
    /// directory, holding {ID}.context.xml and {ID}.data.xml for each patient.
    /// </summary>
    public static class DexcomUtils {
        private const string ContextSuffix = ".context.xml";
        private const string DataSuffix = ".data.xml";

        public static List<PatientFile> GetPatientFiles() {
            return Folder().GetFiles("*" + ContextSuffix).Select(file => {
                var id = file.Name.Substring(0, file.Name.Length - ContextSuffix.Length);
                return new PatientFile { Id = id, ContextFile = file, DataFile = PatientPath(id, DataSuffix) };
            }).ToList();
        }

        public static PatientContext GetPatientContext(string id, bool nullWhenMissing) {
            var file = PatientPath(id, ContextSuffix);
            return nullWhenMissing && !file.Exists ? null : new PatientContext(XmlUtils.LoadXMLFromFile(file.FullName));
        }

        public static PatientAppData GetAppData(string id, bool nullWhenMissing) {
            var file = PatientPath(id, DataSuffix);
            return nullWhenMissing && !file.Exists ? null : new PatientAppData(XmlUtils.LoadXMLFromFile(file.FullName));
        }

        public static void save(PatientContext context) {
            context.Element.OwnerDocument.Save(PatientPath(context.Id, ContextSuffix).FullName);
        }

        public static void save(PatientAppData data) {
            data.Element.OwnerDocument.Save(PatientPath(data.Id, DataSuffix).FullName);
        }

        private static DirectoryInfo Folder() {
            var folder = new DirectoryInfo(Environment.GetEnvironmentVariable("DASHBOARD_PATIENTS") ?? "Patients");
            folder.Create();
            return folder;
        }

        private static FileInfo PatientPath(string id, string suffix) {
            return new FileInfo(Path.Combine(Folder().FullName, id + suffix));
        }
    }
}
