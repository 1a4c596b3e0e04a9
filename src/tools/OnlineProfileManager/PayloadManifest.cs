using System.Collections.Generic;

namespace OnlineProfileManager
{
    public sealed class PayloadFile
    {
        public string path { get; set; }
        public string group { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public bool text_rewritable { get; set; }
    }
    public sealed class PayloadManifest
    {
        public int schema_version { get; set; }
        public string build_date { get; set; }
        public string model { get; set; }
        public int prompt_count { get; set; }
        public int skill_count { get; set; }
        public int files_count { get; set; }
        public long total_bytes { get; set; }
        public string source_codex_home { get; set; }
        public string source_localappdata { get; set; }
        public string source_home { get; set; }
        public List<PayloadFile> files { get; set; }
        public List<string> restore_only_paths { get; set; }
    }
}
