/*
 * Reads newrelic.config from the common application data folder and returns the licenseKey
 * attribute of its service element. The root element's default namespace is bound to a prefix so
 * the XPath query can match. If no service element matches, the result is an empty string.
 */
using System.IO;
using System.Xml;

namespace PelnoNor.Utils
{
    public static class ConfigParser
    {
        private static string NEW_RELIC_EXTENSION = @"\New Relic\.NET Agent\";
        private static string CONFIG_FILE_NAME = "newrelic.config";
        private static string XML_NAMESPACE = "NRConfig";
        private static string LICENSE_KEY_XPATH_EXPRESSION = @"//NRConfig:service";
        private static string LICENSE_KEY_ATTRIBUTE = "licenseKey";

        public static string GetLicenseKey()
        {
            var configDocument = new XmlDocument();
            using (var reader = new StreamReader(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + NEW_RELIC_EXTENSION + CONFIG_FILE_NAME))
            {
                configDocument.Load(reader);
            }
            // XPath 1.0 cannot match elements in a default namespace without a prefix, so the
            // root's xmlns value is bound to the NRConfig prefix. A root with no xmlns attribute
            // makes the indexer return null and this line throws.
            var xmlns = configDocument.DocumentElement.Attributes["xmlns"].Value;            
            var nsMgr = new XmlNamespaceManager(configDocument.NameTable);
            nsMgr.AddNamespace(XML_NAMESPACE, xmlns);
            var nodes = configDocument.SelectNodes(LICENSE_KEY_XPATH_EXPRESSION, nsMgr);
            string license_key = "";
            // Each match overwrites the key, so the last service element wins. A service element
            // without a licenseKey attribute throws here.
            foreach (var node in nodes)
            {
                license_key = ((XmlNode)node).Attributes[LICENSE_KEY_ATTRIBUTE].Value;
            }

            return license_key;
        }
    }
}
