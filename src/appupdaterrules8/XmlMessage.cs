/*
 * Converts XmlData to and from XML text with XmlSerializer, building a new serializer on each
 * call. Deserialize reads the whole string and throws on XML that does not match XmlData.
 * Serialize returns the text written to a StringWriter, whose XML declaration therefore names
 * UTF-16.
 */
using System.IO;

namespace appupdaterrules8
{
    public class XmlMessage
    {
        public static XmlData Deserialize(string xml)
        {
            XmlData xd = null;

            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(XmlData));
            using (TextReader reader = new StringReader(xml))
            {
                xd = (XmlData)mySerializer.Deserialize(reader);
            }
            return xd;
        }

        public static string Serialize(XmlData xd)
        {
            string xmlString = "";
            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(XmlData));
            using (StringWriter sw = new StringWriter())
            {
                mySerializer.Serialize(sw, xd);
                xmlString = sw.ToString();
            }

            return xmlString;
        }
    }
}
