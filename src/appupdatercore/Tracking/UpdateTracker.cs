/*
 * Sends tracking records to an Amazon Kinesis Data Firehose delivery stream. Initialize must run
 * first: it keeps the credentials and stream name in static fields and creates one shared client
 * for the US East 1 region. ReportUpdateEvent and ReportInstallState serialize their record to
 * JSON, and both pass through PutRecord, which sends it as one newline-terminated UTF-8 record.
 * Failures from client creation or from sending come back as a Result rather than as exceptions.
 */
using System;
using System.IO;
using System.Text;
using Amazon;
using Amazon.KinesisFirehose;
using Amazon.KinesisFirehose.Model;
using Amazon.Runtime;
using appupdatercore.Tracking.Models;
using Result = appupdatercore.Tracking.Models.Result;

namespace appupdatercore.Tracking
{
    public static class UpdateTracker
    {
        private static readonly RegionEndpoint Region = RegionEndpoint.USEast1;

        private static AmazonKinesisFirehoseClient _client;
        private static string _accessKey;
        private static string _secretKey;
        private static string _streamName;

        /// <summary>
        /// Calling this again replaces the shared client and settings; if client creation fails,
        /// _client keeps its previous value, which is null when no earlier call succeeded.
        /// </summary>
        public static Result Initialize(string accessKey, string secretKey, string streamName = "bart-tracking-customer")
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
            _streamName = streamName;

            try
            {
                _client = new AmazonKinesisFirehoseClient(new BasicAWSCredentials(_accessKey, _secretKey), Region);
                return new Result { Success = true };
            }
            catch (Exception ex)
            {
                return new Result { Success = false, Error = ex };
            }
        }

        public static Result ReportUpdateEvent(UpdateEventRecord updateEventRecord)
        {
            return PutRecord(updateEventRecord.ToJson());
        }

        public static Result ReportInstallState(InstallStateRecord installStateRecord)
        {
            return PutRecord(installStateRecord.ToJson());
        }

        private static Result PutRecord(string record)
        {
            // Stops a send before any Initialize call has succeeded.
            if (_client == null)
            {
                return new Result
                {
                    Success = false,
                    Error = new Exception("The Kinesis Firehose client has not been initialized.")
                };
            }

            try
            {
                var data = new StringBuilder(record);
                // The trailing newline keeps records apart when the delivery stream concatenates
                // them.
                data.Append(Environment.NewLine);
                var byteArrayData = Encoding.UTF8.GetBytes(data.ToString());

                var request = new PutRecordRequest
                {
                    DeliveryStreamName = _streamName,
                    Record = new Record
                    {
                        Data = new MemoryStream(byteArrayData),
                    }
                };

                // The response is discarded, so success here means only that PutRecord returned
                // without throwing.
                _client.PutRecord(request);

                return new Result { Success = true };
            }
            catch (Exception ex)
            {
                return new Result { Success = false, Error = ex };
            }
        }
    }
}
