namespace OnlineProfileManager
{
    public sealed class SnapshotInfo
    {
        public string BuildDate { get; set; }
        public string Model { get; set; }
        public int PromptCount { get; set; }
        public int SkillCount { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
    }
    public sealed class RestoreSummary
    {
        public string Message { get; set; }
        public int DeploymentCount { get; set; }
        public string LatestFolder { get; set; }
        public bool HasIssue { get; set; }
        public bool CanRestore { get; set; }
    }
    internal sealed class PlannedFile
    {
        internal string Target { get; set; }
        internal byte[] Bytes { get; set; }
        internal string ExpectedHash { get; set; }
        internal BackupItem InitialMetadata { get; set; }
    }
}
