/*
 * Turns objects into JSON text and reads JSON text or UTF-8 bytes back into objects, and reads or
 * sets one section/key value in a document that may be JSON or XML. GetValue and SetValue take the
 * XML path when the trimmed text starts with '<'. On that path FindXmlNode finds the key as a
 * child element or an attribute of the first element named section. Most helpers log errors and
 * return empty text, the unchanged document or default(T) instead of throwing, while IsJson
 * catches only parse errors. The Scam readers find their object or array by a JSON path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvivik.Common
{
    /// <summary>JSON helpers over Newtonsoft.Json.</summary>
    public static class NewtonsoftHelper
    {
        /// <summary>
        /// Default settings give unindented text, and a null value gives "null".
        /// </summary>
        public static string SerializesObject(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Reads json as T. A failure is logged when showLog is set, and gives default(T) when
        /// skipException is set; otherwise it is thrown.
        /// </summary>
        public static T DeserializeObject<T>(this string json, bool showLog = false, bool skipException = true)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                if (showLog)
                {
                    Logger.Instance.Error("NewtonsoftHelper DeserializeObject<" + typeof(T).Name + "> - Error - " + ex.Message);
                }

                if (skipException)
                {
                    return default(T);
                }

                // Rethrows with the original stack kept.
                throw;
            }
        }

        public static T DeserializeObject<T>(this byte[] json, bool showLog = false, bool skipException = true)
        {
            // The bytes must not be null: decoding runs before the try, so its failure is not
            // skipped.
            return DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(json), showLog, skipException);
        }

        public static bool IsJson(string text)
        {
            try
            {
                // Any token counts, so "42" or "true" is JSON too; exceptions other than
                // JsonReaderException reach the caller.
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>True when the response's IsSuccess value is true.</summary>
        public static bool ValidateIsSuccess(JObject jo)
        {
            // "IsSuccess" is tried before "is_success", both case ignored. The value goes through
            // Convert.ToBoolean, so the string "true" and nonzero numbers pass. A text such as
            // "yes", or an object or array, throws to the caller.
            JToken token = jo?.GetValue("IsSuccess", StringComparison.OrdinalIgnoreCase) ?? jo?.GetValue("is_success", StringComparison.OrdinalIgnoreCase);
            return token != null && token.Type != JTokenType.Null && Convert.ToBoolean(((JValue)token).Value);
        }

        /// <summary>The text of section/key in a JSON or XML document; empty when missing.</summary>
        public static string GetValue(string document, string section, string key)
        {
            try
            {
                if (IsXml(document))
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(document);
                    return FindXmlNode(doc, section, key)?.InnerText ?? string.Empty;
                }

                // Indexing a section that is a plain value throws, and the catch turns that into
                // empty text; a nested object comes back as its indented JSON.
                return JObject.Parse(document)[section]?[key]?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>The document with section/key set to value (the document unchanged on failure).</summary>
        public static string SetValue(string document, string section, string key, object value)
        {
            try
            {
                if (IsXml(document))
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(document);
                    XmlNode node = FindXmlNode(doc, section, key);
                    if (node == null)
                    {
                        // With no such section the key is added under the root element, and no
                        // section element is created.
                        XmlNode sectionNode = doc.SelectSingleNode("//" + section) ?? doc.DocumentElement;
                        node = sectionNode.AppendChild(doc.CreateElement(key));
                    }

                    // A null value sets empty text.
                    node.InnerText = Convert.ToString(value);
                    return doc.OuterXml;
                }

                JObject jo = JObject.Parse(document);
                // A missing section, or one holding a non-object value, is replaced by an empty
                // object, so the old value is lost; e.g. {"a":1} with section a, key b becomes
                // {"a":{"b":...}}.
                if (!(jo[section] is JObject sectionObject))
                {
                    sectionObject = new JObject();
                    jo[section] = sectionObject;
                }

                sectionObject[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                return jo.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error - " + ex.Message);
                return document;
            }
        }

        private static bool IsXml(string document)
        {
            // Leading whitespace is allowed; null goes down the JSON path, where parsing fails and
            // is caught.
            return document != null && document.TrimStart().StartsWith("<");
        }

        private static XmlNode FindXmlNode(XmlDocument doc, string section, string key)
        {
            // section is used as an XPath name, so the first element with that name at any depth
            // is taken; characters that are invalid in XPath throw into the callers' catch.
            XmlNode sectionNode = doc.SelectSingleNode("//" + section);
            // A child element is preferred over an attribute of the same name.
            return sectionNode?.SelectSingleNode(key) ?? sectionNode?.Attributes?[key];
        }

        /// <summary>Readers of the scam scanner's output document.</summary>
        public static class Scam
        {
            /// <summary>The value of key in the object at path (e.g. "data.scan"); empty when missing.</summary>
            public static string ReadValue(string json, string path, string key)
            {
                try
                {
                    return JObject.Parse(json).SelectToken(path)?[key]?.ToString() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message);
                    return string.Empty;
                }
            }

            /// <summary>The "description" of every item in the array at path.</summary>
            public static List<string> ReadDescriptions(string json, string path)
            {
                try
                {
                    // Items without a description or with an empty one are skipped, and a path
                    // that does not lead to an array gives an empty list.
                    return (JObject.Parse(json).SelectToken(path) as JArray)?
                        .Select(item => item["description"]?.ToString())
                        .Where(d => !string.IsNullOrEmpty(d)).ToList() ?? new List<string>();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Error - " + ex.Message);
                    return new List<string>();
                }
            }
        }
    }
}
