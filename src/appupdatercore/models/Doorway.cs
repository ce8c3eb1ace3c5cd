namespace appupdatercore.models
{
    /// <summary>
    /// A static holder for shared timing constants.
    /// </summary>
    public static class Doorway
    {
        /// <summary>
        /// Milliseconds to wait after starting an installer that is not waited for.
        /// </summary>
        public const int InstallAddSleep = 5000;
    }
}
