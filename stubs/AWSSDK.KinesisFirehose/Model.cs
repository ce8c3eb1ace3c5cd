// Stand-in for the request types of Amazon Kinesis Data Firehose (see AmazonKinesisFirehoseClient.cs).
using System.IO;

namespace Amazon.KinesisFirehose.Model
{
    public class PutRecordRequest
    {
        public string DeliveryStreamName { get; set; }
        public Record Record { get; set; }
    }

    public class Record
    {
        public MemoryStream Data { get; set; }
    }
}
