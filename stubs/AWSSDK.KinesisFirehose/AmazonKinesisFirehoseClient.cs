// Stand-in for Amazon Kinesis Data Firehose (AWSSDK.KinesisFirehose), which can't be had here.
// It delivers each record as Firehose does to its destination: appended to one file per delivery
// stream, in the folder named by the environment variable FIREHOSE_STANDIN_DIR (this machine's
// temp folder otherwise).
using System;
using System.IO;
using Amazon.KinesisFirehose.Model;
using Amazon.Runtime;

namespace Amazon.KinesisFirehose
{
    public class AmazonKinesisFirehoseClient
    {
        private static readonly object SyncRoot = new object();
        private readonly string _folder;

        public AmazonKinesisFirehoseClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _folder = Environment.GetEnvironmentVariable("FIREHOSE_STANDIN_DIR");
            if (string.IsNullOrEmpty(_folder))
            {
                _folder = Path.GetTempPath();
            }
        }

        public void PutRecord(PutRecordRequest request)
        {
            byte[] data = request.Record.Data.ToArray();
            lock (SyncRoot)
            {
                Directory.CreateDirectory(_folder);
                using (FileStream file = new FileStream(Path.Combine(_folder, request.DeliveryStreamName), FileMode.Append, FileAccess.Write))
                {
                    file.Write(data, 0, data.Length);
                }
            }
        }
    }
}
