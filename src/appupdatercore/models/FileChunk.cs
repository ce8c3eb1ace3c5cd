namespace appupdatercore.models
{
    /// <summary>
    /// One piece of a chunked patch: its expected hash, its size and whether the downloaded bytes match.
    /// </summary>
    public class FileChunk
    {
        /// <summary>
        /// Private so that instances come only from Create, which always starts a chunk as not
        /// valid.
        /// </summary>
        private FileChunk()
        {
        }

        public string Signature { get; private set; }
        public long Size { get; private set; }
        public bool Valid { get; set; }

        public static FileChunk Create(string signature, long size)
        {
            // Valid starts false, so a chunk counts as invalid until a caller sets it.
            return new FileChunk { Signature = signature, Size = size, Valid = false };
        }

        public override string ToString()
        {
            return "{" + Signature + ", " + Size + ", " + (Valid ? "valid" : "invalid") + "}";
        }
    }
}
