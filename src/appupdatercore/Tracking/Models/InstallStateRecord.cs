/*
 * Builds a one-line JSON tracking record for an install-state event, pairing the state and a
 * system GUID with the current Unix time in seconds, taken when ToJson runs.
 */
namespace appupdatercore.Tracking.Models
{
    public class InstallStateRecord
    {
        private readonly InstallState _state;
        private readonly System.Guid _systemId;

        public InstallStateRecord(InstallState state, System.Guid systemId)
        {
            _state = state;
            _systemId = systemId;
        }

        public string ToJson()
        {
            // Doubled braces are literal braces in string.Format; the enum is written by its
            // ToString, and the timestamp is left unquoted so it stays a JSON number.
            return string.Format(
                "{{\"bundle_install_event\":\"{0}\",\"system_id\":\"{1}\",\"timestamp\":{2}}}",
                _state, _systemId, UnixUtcTimestamp.Seconds());
        }
    }
}
