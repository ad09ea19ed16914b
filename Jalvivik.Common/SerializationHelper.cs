using System;
using System.IO;
using System.Xml;
using Newtonsoft.Json;

namespace Jalvivik.Common
{
    /// <summary>Conversions between objects, JSON documents and XML files, over Newtonsoft.Json.</summary>
    public static class SerializationHelper
    {
        public static string ToJsonDocument<T>(this T value)
        {
            // The output is indented over several lines.
            return JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented);
        }

        public static T FromJSON<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>The XML file as a JSON string; empty when it cannot be read.</summary>
        public static string XmlFileJoJsonString(string xmlFilePath)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(xmlFilePath);
                // The root element becomes the single top-level property: <a><b>1</b></a> gives
                // {"a":{"b":"1"}}.
                return JsonConvert.SerializeXmlNode(doc.DocumentElement);
            }
            catch (Exception ex)
            {
                // Load and parse failures are logged; callers see only the empty string.
                Logger.Instance.Error("Error - " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>Writes a JSON string (one root object) as an XML file.</summary>
        public static bool JsonStringToXmlFile(string json, string xmlFilePath)
        {
            try
            {
                // Needs exactly one top-level property, which becomes the root element, so JSON
                // from XmlFileJoJsonString converts back.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(json);
                doc.Save(xmlFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return false;
            }
        }
    }
}
