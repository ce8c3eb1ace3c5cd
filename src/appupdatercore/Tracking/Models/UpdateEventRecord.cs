/*
 * Captures one update event with its launch context, the system GUID and the old and new build
 * numbers, and renders them as a single JSON object for the tracking stream.
 */
using appupdatercommon.models;

namespace appupdatercore.Tracking.Models
{
    public class UpdateEventRecord
    {
        private readonly UpdateEventType _eventType;
        private readonly LaunchContext _context;
        private readonly System.Guid _systemId;
        private readonly int _oldBdid;
        private readonly int _oldRev;
        private readonly int _newBdid;
        private readonly int _newRev;

        public UpdateEventRecord(UpdateEventType eventType, LaunchContext context, System.Guid systemId, int oldBdid, int oldRev, int newBdid, int newRev)
        {
            _eventType = eventType;
            _context = context;
            _systemId = systemId;
            _oldBdid = oldBdid;
            _oldRev = oldRev;
            _newBdid = newBdid;
            _newRev = newRev;
        }

        public string ToJson()
        {
            // Each build is written as id.revision, so oldBdid 345 with oldRev 6 becomes 345.6
            // inside quotes; the timestamp is read when ToJson runs, not when the record was
            // built.
            return string.Format(
                "{{\"bundle_install_event\":\"{0}\",\"update_launch_context\":\"{1}\",\"system_id\":\"{2}\",\"bdid_old\":\"{3}.{4}\",\"bdid_new\":\"{5}.{6}\",\"timestamp\":{7}}}",
                _eventType, _context, _systemId, _oldBdid, _oldRev, _newBdid, _newRev, UnixUtcTimestamp.Seconds());
        }
    }
}
