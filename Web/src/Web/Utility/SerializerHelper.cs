/*
 * Extension methods that turn objects into JSON or XML text and back, through UTF-8 bytes in
 * memory streams. The JSON pair uses DataContractJsonSerializer and the XML pair uses
 * XmlSerializer, both built for the static type T. The readers return default(T) for null or empty
 * text and pass parse errors on to the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Serialization;

namespace Web.Utility
{
    public static class SerializerHelper
    {
        public static string ToJson<T>(this T t)
        {
            string json;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, t);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            return json;
        }

        public static T FromJson<T>(this string jsonString)
        {
            // Empty input gives default(T), which is null for a reference type, so callers such as
            // ArcGisGeoService check for null.
            if (string.IsNullOrEmpty(jsonString)) return default(T);
            var t = default(T);
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
                {
                    // The bytes must form a JSON document that matches the members of T; otherwise
                    // ReadObject throws and the exception reaches the caller.
                    t = (T)serializer.ReadObject(ms); 
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return t;
        }

        public static string ToXml<T>(this T t)
        {
            string xml;
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps the xsi and xsd namespace
            // declarations off the root element.
            ns.Add("", "");
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, t, ns);
                xml = Encoding.UTF8.GetString(ms.ToArray());
            }
            return xml;
        }

        public static T FromXml<T>(this string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString)) return default(T);
            var t = default(T);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
                {
                    // The root element must match the one XmlSerializer writes for T; a mismatch
                    // throws InvalidOperationException, which reaches the caller.
                    t = (T)serializer.Deserialize(ms);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return t;
        }
    }
}
