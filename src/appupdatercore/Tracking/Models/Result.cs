/*
 * Outcome of a tracking call: a Success flag, with Error holding the caught exception on failure.
 */
namespace appupdatercore.Tracking.Models
{
    public class Result
    {
        public bool Success { get; set; }
        public System.Exception Error { get; set; }
    }
}
