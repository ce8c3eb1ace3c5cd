/*
 * Carries a pass flag, error code and failure-resolution URL for XML serialization.
 */
using System.Xml.Serialization;

namespace appupdaterrules3
{
    public class XmlData
    {
        public long errorCode;
        public bool pass;
        public string urlFailureResolution = "";

        public XmlData()
        {
        }
    }
}
