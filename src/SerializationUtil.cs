using System.Xml.Xsl;
using System.Xml;
using System.Text;
using System;
using System.IO;
using System.Xml.Serialization;
using com.quadaro.commons;

namespace PelveRix
{
    /// <summary>
    /// Writes objects as XML whose root is renamed to Root, with name and type attributes, and
    /// reads such XML back by renaming the root to the target type's root name.
    /// </summary>
    public class SerializationUtil
    {
        private const string TYPE = "type";
        private const string NAME = "name";
        private const string ROOT = "Root";

        private static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);

            return constructedString;
        }

        private static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);

            return byteArray;
        }

        /// <summary>
        /// Returns an empty string for null. The root element is always replaced by Root, with the
        /// original element name in name and the full type name in type.
        /// </summary>
        public static string SerializeObject(object pObject)
        {
            if (pObject == null)
            {
                return string.Empty;
            }

            try
            {
                string XmlizedString = null;

                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());

                xs.Serialize(memoryStream, pObject);

                // The bytes may start with a UTF-8 byte order mark, which UTF8Encoding.GetString
                // does not remove.
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(XmlizedString);

                XmlElement serializedObject = xmlDoc.DocumentElement;
                XmlElement rootElement = xmlDoc.CreateElement( ROOT);
                rootElement.SetAttribute( NAME, serializedObject.Name);
                rootElement.SetAttribute( TYPE, pObject.GetType().FullName );
                // Only child content is copied across; attributes on the original root, such as
                // namespace declarations, are dropped.
                string mySerializedData = serializedObject.InnerXml;
                rootElement.InnerXml = mySerializedData;
                xmlDoc.RemoveChild(serializedObject);
                xmlDoc.AppendChild(rootElement);

                XmlizedString = xmlDoc.InnerXml;

                return XmlizedString;
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Any root name is accepted, because the root is renamed to the root name that XmlSerializer
        /// expects for pObject's type before deserializing. pObject must be non-null, since its type
        /// chooses the serializer.
        /// </summary>
        public static void DeserializeObject(ref object pObject, string pXmlizedString)
        {
            try
            {
                // create an xml doc, change the root element name to 
                // one we expect
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver keeps external entities and DTDs from being loaded.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(pXmlizedString);

                XmlElement xmlElem = xmlDoc.DocumentElement;

                // The root is renamed to the name XmlSerializer expects, such as ArrayOfInt for a
                // List<int> or the name and namespace given by an XmlRoot attribute.
                XmlTypeMapping rootMapping = new XmlReflectionImporter().ImportTypeMapping(pObject.GetType());
                string rootName = rootMapping.ElementName;

                // create a new root element
                XmlElement rootElement = xmlDoc.CreateElement( rootName, rootMapping.Namespace);

                // set the serialized data as inner text
                string mySerializedData = xmlElem.InnerXml;
                rootElement.InnerXml = mySerializedData;

                // remove the old and append the new
                xmlDoc.RemoveChild(xmlElem);
                xmlDoc.AppendChild(rootElement);

                pXmlizedString = xmlDoc.InnerXml;

                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(pXmlizedString));
                XmlTextReader xmlTextReader = new XmlTextReader(memoryStream);
                xmlTextReader.XmlResolver = null;
                // Insignificant whitespace is skipped and line endings and attribute values are
                // normalized while reading.
                xmlTextReader.WhitespaceHandling = WhitespaceHandling.Significant;
                xmlTextReader.Normalization = true;
                object newObj = xs.Deserialize(xmlTextReader);

                // The caller gets a new instance; the object that was passed in is only used to
                // find the type.
                pObject = newObj;
            }
            catch(Exception e)
            {
                Log4NetHelper.LogInstance.Error(pXmlizedString, e);
                throw e;
            }
        }
    }
}
