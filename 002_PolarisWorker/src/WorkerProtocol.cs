/*
 * Holds the two JSON message shapes exchanged one per line: a request read from standard input and
 * a response written after the marker. Each request carries the fields of every command, and only
 * those its `Command` uses are read.
 */
namespace PolarisWorker
{
    public class WorkerRequest
    {
        public string Command { get; set; }
        public string LibraryDir { get; set; }
        public string CorrectionDir { get; set; }
        public bool EnableLogging { get; set; }
        public string LogPath { get; set; }
        public int Capacity { get; set; }
        public int BinningMode { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class WorkerResponse
    {
        /// <summary>
        /// Defaults to true, so only unknown commands and thrown exceptions produce false.
        /// </summary>
        public bool Ok { get; set; } = true;
        public string ErrorMessage { get; set; }
        public bool ShuttingDown { get; set; }

        public int ReturnCode { get; set; }
        public bool BoolResult { get; set; }
        public int Count { get; set; }
        public string Serial { get; set; }
        public int PixelSpacing { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ImageBase64 { get; set; }
    }
}
