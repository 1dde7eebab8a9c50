namespace System.IO
{
    /// <summary>
    /// Stream copying for the file abstractions.
    /// </summary>
    public static class StreamHelpers
    {
        /// <summary>
        /// Copies from the source's current position to its end; neither stream is closed.
        /// </summary>
        public static void CopyTo(Stream source, Stream destination, int bufferSize)
        {
            source.CopyTo(destination, bufferSize);
        }
    }
}
