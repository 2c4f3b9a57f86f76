/*
 * Carries one snapshot of the client's download or install progress as settable properties; Clone
 * copies it member by member, and as every member is a number, flag or immutable string, the copy
 * shares nothing mutable with its source.
 */
namespace SybeMex.Launcher.Models
{
    public sealed class ClientState
    {
        public string Phase { get; set; } = "idle";
        public double Progress { get; set; }
        public long TotalBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        public long EtaSeconds { get; set; }
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFile { get; set; } = "";
        public string Message { get; set; } = "";
        public bool HasClient { get; set; }
        public bool CanPlay { get; set; }
        public string ClientPath { get; set; } = "";

        public ClientState Clone()
        {
            return (ClientState)MemberwiseClone();
        }
    }
}
