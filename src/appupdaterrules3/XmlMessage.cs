/*
 * Converts XmlData to and from XML strings with XmlSerializer. Each call builds its own serializer
 * over an in-memory string reader or writer.
 */
using System.Xml.Serialization;
using System.IO;



namespace appupdaterrules3
{
    public class XmlMessage
    {
        public static XmlData Deserialize(string xml)
        {
            XmlData xd = null;
            XmlSerializer serializer = new XmlSerializer(typeof(XmlData));
            using (TextReader reader = new StringReader(xml))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException rather than
                // return null.
                xd = (XmlData)serializer.Deserialize(reader);
            }
            return xd;
        }
        public static string Serialize(XmlData xd)
        {
            string result = "";
            XmlSerializer serializer = new XmlSerializer(typeof(XmlData));
            using (StringWriter textWriter = new StringWriter())
            {
                // The output starts with an XML declaration naming UTF-16, since StringWriter
                // reports that encoding.
                serializer.Serialize(textWriter,xd);
                result = textWriter.ToString();
            }
            return result;
        }
        
    }
}
