// Stand-in for the vendor's installer (the patch the product downloads and starts) and for the launcher
// that -auluac starts. It appends a line with its arguments to the marker file named by the environment
// variable PAYLOAD_MARKER (else payload_marker.txt in the temp folder) and exits with the code in
// PAYLOAD_EXIT_CODE (else 0).
using System;
using System.IO;

namespace Payload
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string marker = Environment.GetEnvironmentVariable("PAYLOAD_MARKER");
            if (string.IsNullOrEmpty(marker))
            {
                marker = Path.Combine(Path.GetTempPath(), "payload_marker.txt");
            }
            File.AppendAllText(marker, string.Join(" ", args) + Environment.NewLine);

            int code;
            if (!int.TryParse(Environment.GetEnvironmentVariable("PAYLOAD_EXIT_CODE"), out code))
            {
                code = 0;
            }
            return code;
        }
    }
}
