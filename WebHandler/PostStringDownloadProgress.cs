/*
 * Carries one download progress reading: percent, an indeterminate flag, bytes received and an
 * optional content length.
 */
namespace WebHandler
{
    public sealed class PostStringDownloadProgress
    {
        public int Percent { get; set; }
        public bool Indeterminate { get; set; }
        public long BytesReceived { get; set; }
        public long? ContentLength { get; set; }
    }
}
