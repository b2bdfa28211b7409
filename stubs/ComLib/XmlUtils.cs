// Stand-in for ComLib.Xml from the ComLib library, which no registry serves: only what Dashboard calls.
using System.Xml;

namespace ComLib.Xml {
    public static class XmlUtils {
        public static XmlDocument LoadXMLFromFile(string path) {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }
    }
}
