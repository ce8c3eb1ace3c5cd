/*
 * Pass or fail result with an error code and resolution URL, serialized by XmlMessage.
 */
namespace appupdaterrules8
{
    public class XmlData
    {
        public long errorCode;
        public bool pass;
        public string urlFailureResolution = string.Empty;
    }
}
