/*
 * Pairs an exit code with an optional message that cannot be changed after construction. ToString
 * gives the code alone, or "code: message"; for example, UpdateFailed with message x gives
 * "UpdateFailed: x".
 */
using appupdaterrules8;

namespace appupdatercore.applicationworkers
{
    internal class ApplicationWorkerResult
    {
        public string Message { get; private set; }
        public MeldanixExitCode ExitCode { get; private set; }

        public ApplicationWorkerResult(MeldanixExitCode code)
        {
            this.ExitCode = code;
            this.Message = "";
        }

        public ApplicationWorkerResult(MeldanixExitCode code, string message)
        {
            this.ExitCode = code;
            this.Message = message;
        }

        public override string ToString()
        {
            return ExitCode + (string.IsNullOrEmpty(Message) ? "" : ": " + Message);
        }
    }
}
