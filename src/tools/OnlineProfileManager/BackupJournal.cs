/*
 * Data holders for a backup-and-restore journal. A BackupJournal carries a status, a creation
 * time, a schema version, a payload id, three root paths and a restore checkpoint. It also holds
 * lists of BackupItem file records, BackupDirectory records and created directory paths. Each item
 * pairs a target with its backup copy, before and after hashes, and the original attributes and
 * UTC timestamps, and existed separates files that were already present from new ones. The classes
 * hold no logic, so callers must keep the lists consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OnlineProfileManager
{
    public sealed class BackupDirectory
    {
        public string target { get; set; }
        public bool existed { get; set; }
        public FileAttributes attributes { get; set; }
        public DateTime creation_utc { get; set; }
        public DateTime write_utc { get; set; }
        public DateTime access_utc { get; set; }
    }
    public sealed class BackupItem
    {
        public string target { get; set; }
        public string backup { get; set; }
        public bool existed { get; set; }
        public string before_hash { get; set; }
        public string after_hash { get; set; }
        public FileAttributes before_attributes { get; set; }
        public DateTime before_creation_utc { get; set; }
        public DateTime before_write_utc { get; set; }
        public DateTime before_access_utc { get; set; }
        public bool restored { get; set; }
    }
    public sealed class BackupJournal
    {
        public string status { get; set; }
        public string created_at { get; set; }
        public List<BackupItem> items { get; set; }
        public List<string> created_directories { get; set; }
        public int schema_version { get; set; }
        public string payload_id { get; set; }
        public string codex_root { get; set; }
        public string reverse_root { get; set; }
        public string claude_root { get; set; }
        public List<BackupDirectory> directories { get; set; }
        public string restore_checkpoint { get; set; }
    }
}
