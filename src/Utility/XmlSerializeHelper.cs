using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Gardavex.Utility
{
    /// <summary>
    /// XmlSerializer with an explicit root element name, for documents already loaded and for
    /// XML text such as the device layer's callback messages.
    /// </summary>
    public static class XmlSerializeHelper
    {
        public static T Deserialize<T>(XmlDocument doc, string root)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(root));
            using (XmlNodeReader reader = new XmlNodeReader(doc.DocumentElement))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public static T Deserialize<T>(string xml, string root)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(root));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// The root element is named after the object's type.
        /// </summary>
        public static string Serialize(object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            XmlSerializerNamespaces no_namespaces = new XmlSerializerNamespaces();
            no_namespaces.Add("", "");
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj, no_namespaces);
                return writer.ToString();
            }
        }
    }
}
