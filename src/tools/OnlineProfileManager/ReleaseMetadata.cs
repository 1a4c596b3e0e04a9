/*
 * Holds release details: a schema version, a version string, an object key, a size, and SHA-256
 * strings for the release and its manifest.
 */
namespace OnlineProfileManager
{
    public sealed class ReleaseMetadata
    {
        public int schema_version { get; set; }
        public string version { get; set; }
        public string object_key { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string manifest_sha256 { get; set; }
    }
}
