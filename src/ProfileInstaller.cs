/*
 * Deploys a chosen subset of a downloaded, hash-checked zip package into per-user configuration
 * directories, and keeps journaled backups so a failed deployment can be rolled back or the latest
 * one restored. Activation or resume sets IsPackageReady from an online session. ApplyAsync then
 * takes a per-user mutex. LoadOnlinePackage downloads and verifies the package, replaces the
 * manifest and fills the shared package fields. ApplyCore plans the files that would change, backs
 * them up, writes them atomically and rolls back on failure. RestoreLatestAsync validates the
 * newest recoverable journal, checkpoints the current files and restores them in reverse order.
 * The package bytes exist only during one apply and are zeroed afterwards.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OnlineProfileManager
{
    public sealed class ProfileInstaller
    {
        /// <summary>
        /// home and local also bound the upward walks in GuardTarget and CaptureDirectories, and
        /// they limit which ancestor directories DirectoryTargetAllowed accepts.
        /// </summary>
        private readonly string home;
        private readonly string local;
        /// <summary>
        /// Taken from CODEX_HOME when that is set and not blank, otherwise home\.codex. Every
        /// payload path starting with "codex/" resolves under this root.
        /// </summary>
        private readonly string codex;
        /// <summary>
        /// Root for payload paths that start with "reverse-skill/". The block written into
        /// CLAUDE.md points at RULES.md inside this directory.
        /// </summary>
        private readonly string reverse;
        /// <summary>
        /// Only the single file CLAUDE.md inside this directory may be written. GuardTarget accepts
        /// no other path under it.
        /// </summary>
        private readonly string claude;
        private readonly ReleaseVerifier cloud = new ReleaseVerifier();
        private readonly OnlineService online;
        /// <summary>
        /// Starts as the embedded bootstrap manifest. LoadOnlinePackage replaces it with the
        /// downloaded manifest, and that replacement stays in place after the apply ends.
        /// </summary>
        private PayloadManifest manifest;
        /// <summary>
        /// Holds the downloaded zip in memory. It is non-null only between LoadOnlinePackage and
        /// the finally block of ApplyAsync, and OpenPayload throws while it is null.
        /// </summary>
        private byte[] packageBytes;
        /// <summary>
        /// packageRelease and packageManifest are copied into each deployment's backup folder by
        /// SaveJournal, so RestoreManifest can verify that release again later.
        /// </summary>
        private SignedRelease packageRelease;
        private byte[] packageManifest;
        /// <summary>
        /// throwOnInvalid is true, so GetString throws DecoderFallbackException on bytes that are
        /// not valid UTF-8. Relocate relies on that to leave non-text payloads untouched.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Raises the serializer's JSON length limit to 16 MiB (16777216 bytes) for journals and
        /// manifests.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

        /// <summary>
        /// On .NET Framework these switches allow paths longer than the legacy limit. The static
        /// constructor sets them before any instance calls path APIs.
        /// </summary>
        static ProfileInstaller()
        {
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        }

        /// <summary>
        /// CODEX_HOME may be unset. The internal constructor then falls back to the .codex folder
        /// under the user profile.
        /// </summary>
        public ProfileInstaller() : this(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetEnvironmentVariable("CODEX_HOME")) { }

        /// <summary>
        /// Takes explicit roots, so the same logic can run against other directories.
        /// </summary>
        internal ProfileInstaller(string userHome, string localAppData, string codexHome)
        {
            // The online service's file path is built from the raw localAppData argument, before
            // GetFullPath normalizes it for the other fields.
            online = new OnlineService(System.IO.Path.Combine(localAppData, "obtetix", "在线配置部署工具", "device.bin"));
            home = System.IO.Path.GetFullPath(userHome);
            local = System.IO.Path.GetFullPath(localAppData);
            codex = System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(codexHome) ? System.IO.Path.Combine(home, ".codex") : codexHome);
            reverse = System.IO.Path.Combine(local, "obtetix", "reverse-skill");
            claude = System.IO.Path.Combine(home, ".claude");
            BackupRoot = System.IO.Path.Combine(local, "obtetix", "backups", "在线配置部署工具");
            // The embedded manifest must have schema 1 and a files_count equal to its list length.
            // A mismatch throws, so no instance is ever built with an inconsistent bootstrap
            // manifest.
            manifest = json.Deserialize<PayloadManifest>(Utf8.GetString(ReleaseVerifier.Resource("QuasatiaBootstrapManifest.json")));
            if (manifest == null || manifest.schema_version != 1 || manifest.files == null || manifest.files_count != manifest.files.Count) throw new System.IO.InvalidDataException("配置包清单格式异常。");
            Snapshot = new SnapshotInfo { BuildDate = manifest.build_date, Model = manifest.model, PromptCount = manifest.prompt_count, SkillCount = manifest.skill_count, FileCount = manifest.files_count, TotalBytes = manifest.total_bytes };
            IsPackageReady = false;
        }

        public SnapshotInfo Snapshot { get; private set; }
        public bool IsPackageReady { get; private set; }
        public string PackageStatus { get { return IsPackageReady ? "已校验" : "未校验"; } }
        /// <summary>
        /// Each call builds a new read-only archive over the same byte array. Disposing the archive
        /// disposes only its MemoryStream; the array itself stays until ApplyAsync clears it.
        /// </summary>
        private System.IO.Compression.ZipArchive OpenPayload()
        {
            if (packageBytes == null) throw new System.InvalidOperationException("请先校验内置资源包。");
            return new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(packageBytes, false), System.IO.Compression.ZipArchiveMode.Read, false, Encoding.UTF8);
        }
        public string PackageVersion { get; private set; }
        public string DeviceId { get { return OnlineService.DeviceId(); } }
        public string UserStatus { get; private set; }
        /// <summary>
        /// Reads config.toml, skipping files over 1 MiB. ConfigMerge then extracts the instructions
        /// path from it, and the getter returns the mode whose prompt file under codex\prompts
        /// equals that path. IO, permission and path-format errors yield null instead of throwing
        /// from a property.
        /// </summary>
        public string DeployedPromptMode
        {
            get
            {
                try
                {
                    string config = System.IO.Path.Combine(codex, "config.toml");
                    if (!System.IO.File.Exists(config) || new System.IO.FileInfo(config).Length > 1048576) return null;
                    string deployed = ConfigMerge.InstructionsPath(System.IO.File.ReadAllText(config, Encoding.UTF8), home, codex);
                    if (string.IsNullOrEmpty(deployed) || !System.IO.File.Exists(deployed)) return null;
                    foreach (string mode in new[] { "open", "stable" }) if (string.Equals(System.IO.Path.GetFullPath(deployed), System.IO.Path.Combine(codex, "prompts", PromptFile(mode)), StringComparison.OrdinalIgnoreCase)) return mode;
                    return null;
                }
                catch (System.IO.IOException) { return null; }
                catch (System.UnauthorizedAccessException) { return null; }
                catch (ArgumentException) { return null; }
                catch (NotSupportedException) { return null; }
            }
        }
        /// <summary>
        /// Clears readiness before calling the service, so a failed activation leaves
        /// IsPackageReady false. Exceptions reach the caller through the task. Only the release
        /// metadata is verified here; the package itself is downloaded later by ApplyAsync.
        /// </summary>
        public System.Threading.Tasks.Task<string> ActivateAsync(string code)
        {
            return System.Threading.Tasks.Task.Run(delegate {
                IsPackageReady = false;
                OnlineSession session = online.Activate(code);
                PackageVersion = cloud.VerifyRelease(session.release).version;
                UserStatus = ExpiryText(session.license_expires_at);
                IsPackageReady = true;
                return "设备已绑定，配置包可从服务器下载。";
            });
        }
        /// <summary>
        /// Returns false without contacting the service when no stored credential exists. Otherwise
        /// it refreshes the session and sets the same state as ActivateAsync.
        /// </summary>
        public System.Threading.Tasks.Task<bool> ResumeAsync()
        {
            return System.Threading.Tasks.Task.Run(delegate {
                if (!online.HasCredential) return false;
                IsPackageReady = false;
                OnlineSession session = online.Refresh();
                PackageVersion = cloud.VerifyRelease(session.release).version;
                UserStatus = ExpiryText(session.license_expires_at);
                IsPackageReady = true;
                return true;
            });
        }
        /// <summary>
        /// The expiry is a Unix time in milliseconds, shown in local time to the minute. A null
        /// expiry means no end date.
        /// </summary>
        private static string ExpiryText(long? expiry) { return expiry.HasValue ? "到期：" + DateTimeOffset.FromUnixTimeMilliseconds(expiry.Value).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "长期有效"; }
        public string BackupRoot { get; private set; }
        /// <summary>
        /// Each read rescans the backup folders through RecoveryJournals, so the value reflects the
        /// disk state at that moment.
        /// </summary>
        public bool CanRestore { get { return GetRestoreSummary().CanRestore; } }
        public RestoreSummary RestoreSummary { get { return GetRestoreSummary(); } }
        /// <summary>
        /// Counts selected files against the current manifest, which is the bootstrap manifest
        /// until a package has been loaded. Disk is not touched, and the CLAUDE.md update is not
        /// counted.
        /// </summary>
        public string Preview(InstallOptions options)
        {
            ValidateOptions(options);
            int selected = manifest.files.Count(f => Selected(f, options));
            return "将更新 " + selected + " 个配置文件。\r\n\r\n部署模式：" + ModeName(options.PromptMode) +
                "\r\n提示词：" + PromptFile(options.PromptMode) + "\r\n配置目录：" + codex +
                (options.Skills ? "\r\n技能目录：" + reverse : "") +
                (options.Claude ? "\r\nClaude：同步技能路由" : "") +
                "\r\n\r\nconfig 仅替换或补上提示词路径；其他设置保持原样。\r\n更新前自动备份。";
        }

        /// <summary>
        /// Options and readiness are checked synchronously, so those errors throw to the caller
        /// before any task starts. ApplyCore's 0–100 progress is mapped into 35–100; for example, a
        /// reported 50 becomes 35 + 3250/100 = 67 with integer division.
        /// </summary>
        public System.Threading.Tasks.Task<string> ApplyAsync(InstallOptions options, Action<int, string> progress = null)
        {
            ValidateOptions(options);
            if (!IsPackageReady) throw new System.InvalidOperationException("请先激活或恢复设备凭据。");
            return System.Threading.Tasks.Task.Run(() => WithLock(() => {
                try
                {
                    LoadOnlinePackage(progress);
                    return ApplyCore(options, (value, message) => Report(progress, 35 + value * 65 / 100, message));
                }
            catch
            {
                // Any failure, including a failed download or verification, requires a new
                // Activate or Resume before the next apply.
                IsPackageReady = false;
                throw;
            }
                finally
                {
                    // Zeroes and drops the package after every attempt. Because packageRelease and
                    // packageManifest become null, later SaveJournal calls (for example during a
                    // restore) write only journal.json.
                    if (packageBytes != null) Array.Clear(packageBytes, 0, packageBytes.Length);
                    packageBytes = null; packageRelease = null; packageManifest = null;
                }
            }));
        }

        /// <summary>
        /// Uses the same mutex as ApplyAsync but does not require IsPackageReady. Restoring works
        /// only from local backups.
        /// </summary>
        public System.Threading.Tasks.Task<string> RestoreLatestAsync(Action<int, string> progress = null)
        {
            return System.Threading.Tasks.Task.Run(() => WithLock(() => RestoreCore(progress)));
        }

        /// <summary>
        /// RecoveryJournals returns the newest folder first, so the first key becomes LatestFolder.
        /// Any exception during the scan, such as a corrupt journal or a link, sets HasIssue and
        /// its message and leaves CanRestore false.
        /// </summary>
        public RestoreSummary GetRestoreSummary()
        {
            var summary = new RestoreSummary { Message = "还没有可恢复的备份。", DeploymentCount = 0 };
            if (!System.IO.Directory.Exists(BackupRoot)) return summary;
            try
            {
                foreach (var journal in RecoveryJournals())
                {
                    summary.DeploymentCount++;
                    if (summary.LatestFolder == null) summary.LatestFolder = journal.Key;
                }
            }
            catch (Exception ex) { summary.HasIssue = true; summary.Message = ex.Message; return summary; }
            summary.CanRestore = summary.DeploymentCount > 0;
            summary.Message = summary.CanRestore ? "恢复最近一次实际部署前的文件和配置；后续编辑先另存备份。" : "还没有可恢复的备份。";
            return summary;
        }

        /// <summary>
        /// Uses a session-local named mutex keyed by user name. WaitOne(0) does not wait, so a
        /// second concurrent apply or restore fails at once. An abandoned mutex counts as acquired.
        /// The work runs on the thread that took the mutex, so ReleaseMutex runs on that same
        /// thread.
        /// </summary>
        private string WithLock(System.Func<string> work)
        {
            using (var mutex = new Mutex(false, "Local\\OnlineProfileManager-" + Environment.UserName))
            {
                bool owns = false;
                try { try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; } if (!owns) throw new System.InvalidOperationException("另一个更新窗口正在执行，请稍后再试。"); return work(); }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// At least one flag must be set. PromptFile is called for its exception, so an invalid
        /// mode is rejected even when prompts are not selected.
        /// </summary>
        private static void ValidateOptions(InstallOptions o)
        {
            if (o == null || (!o.Agents && !o.Config && !o.Prompts && !o.Skills && !o.Claude)) throw new System.InvalidOperationException("请至少选择一项配置。");
            PromptFile(o.PromptMode);
        }

        /// <summary>
        /// Validates first, so an unknown mode throws instead of being shown as the open mode.
        /// </summary>
        public static string ModeName(string mode) { PromptFile(mode); return mode == "stable" ? "稳定模式" : "开放模式"; }
        /// <summary>
        /// Only "open" and "stable" are accepted. Any other value, including null, throws.
        /// </summary>
        internal static string PromptFile(string mode)
        {
            if (mode == "open") return "gpt-6.1-sol.md";
            if (mode == "stable") return "gptastra.md";
            throw new InvalidOperationException("请选择开放模式或稳定模式。");
        }

        /// <summary>
        /// From the prompts group only the file for the chosen mode is selected. Skills covers both
        /// the skills and reverse-skill groups. Files in any other group are never selected, and
        /// the CLAUDE.md update is not a manifest entry.
        /// </summary>
        private static bool Selected(PayloadFile f, InstallOptions o)
        {
            if (f.group == "agents" && o.Agents) return true;
            if (f.group == "config" && o.Config) return true;
            if (f.group == "prompts" && o.Prompts && f.path == "codex/prompts/" + PromptFile(o.PromptMode)) return true;
            return (f.group == "skills" || f.group == "reverse-skill") && o.Skills;
        }

        /// <summary>
        /// Payload paths must use forward slashes, be relative and contain no empty, "." or ".."
        /// segments, so "codex//a" and a trailing slash are rejected. For example,
        /// "codex/prompts/gptastra.md" resolves to codex\prompts\gptastra.md. The result must lie
        /// strictly under its root and pass GuardTarget.
        /// </summary>
        private string TargetFor(string path)
        {
            if (path.Contains("\\") || path.StartsWith("/") || path.Split('/').Any(p => p == ".." || p == "." || p.Length == 0)) throw new System.IO.InvalidDataException("配置包路径异常。");
            string root, relative;
            if (path.StartsWith("codex/", StringComparison.Ordinal)) { root = codex; relative = path.Substring(6); }
            else if (path.StartsWith("reverse-skill/", StringComparison.Ordinal)) { root = reverse; relative = path.Substring(14); }
            else throw new System.IO.InvalidDataException("配置包包含未知目录。");
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            if (!Under(full, root)) throw new System.IO.InvalidDataException("配置包路径越界。");
            GuardTarget(full); return full;
        }

        /// <summary>
        /// Tests for a strict descendant: the root itself is not under itself. Appending a
        /// separator keeps C:\a\codex2 from matching root C:\a\codex. The test ignores case.
        /// </summary>
        private static bool Under(string path, string root) { return path.StartsWith(root.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Runs on every path that is read, backed up or written. The path must be rooted,
        /// normalized and in codex, in reverse or equal to claude\CLAUDE.md, and no part of it may
        /// be a reparse point.
        /// </summary>
        private void GuardTarget(string target)
        {
            // A path that GetFullPath would change is rejected. A ':' after the drive root is
            // rejected as well, which rules out NTFS stream syntax such as file.md:extra.
            if (string.IsNullOrWhiteSpace(target) || !System.IO.Path.IsPathRooted(target) || !string.Equals(System.IO.Path.GetFullPath(target), target, StringComparison.OrdinalIgnoreCase) || target.Substring(System.IO.Path.GetPathRoot(target).Length).Contains(":")) throw new System.IO.InvalidDataException("配置路径格式异常。");
            // Windows strips trailing dots and spaces from names and treats CON, NUL, COM1 and
            // similar as devices. Names like these are refused so the written file is the one
            // named here.
            foreach (var component in target.Substring(System.IO.Path.GetPathRoot(target).Length).Split(new[] { '\\', '/' }))
                if (component.Length == 0 || component.EndsWith(".") || component.EndsWith(" ") || System.Text.RegularExpressions.Regex.IsMatch(component, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new System.IO.InvalidDataException("配置路径包含异常文件名。");
            if (!(Under(target, codex) || Under(target, reverse) || string.Equals(target, System.IO.Path.Combine(claude, "CLAUDE.md"), StringComparison.OrdinalIgnoreCase))) throw new System.IO.InvalidDataException("恢复路径超出配置目录。");
            GuardNoLinks(target);
            // Walks the existing parents up to home or local, whichever it meets first. If the
            // target lies under neither, the walk goes on to the drive root.
            for (var parent = System.IO.Path.GetDirectoryName(target); !string.IsNullOrEmpty(parent); parent = System.IO.Path.GetDirectoryName(parent))
            {
                if (System.IO.Directory.Exists(parent) && (System.IO.File.GetAttributes(parent) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("目录包含链接，请先使用实际配置目录：" + parent);
                if (string.Equals(parent, home, StringComparison.OrdinalIgnoreCase) || string.Equals(parent, local, StringComparison.OrdinalIgnoreCase)) break;
            }
            if (System.IO.File.Exists(target) && (System.IO.File.GetAttributes(target) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("配置文件为链接：" + target);
        }

        /// <summary>
        /// Checks the whole package before any planning. Paths must be unique case-insensitively,
        /// every path must map to an allowed target, and every entry's size and hash must match.
        /// The archive must hold exactly one entry more than the manifest lists, for manifest.json:
        /// three files require four entries. The summed size must equal total_bytes.
        /// </summary>
        internal string VerifyPayload()
        {
            long bytes = 0;
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = OpenPayload())
            {
                foreach (var file in manifest.files)
                {
                    if (!seen.Add(file.path)) throw new System.IO.InvalidDataException("配置包路径重复。");
                    TargetFor(file.path);
                    var data = ReadEntry(zip, file);
                    bytes += data.Length;
                }
                if (zip.Entries.Count != manifest.files.Count + 1 || bytes != manifest.total_bytes) throw new System.IO.InvalidDataException("配置包文件数量异常。");
            }
            return "Verified " + seen.Count + " files, " + bytes + " bytes.";
        }

        /// <summary>
        /// entry.Length is the uncompressed size, so a mismatch is rejected before decompression.
        /// The SHA-256 of the full content is compared ignoring case.
        /// </summary>
        private static byte[] ReadEntry(ZipArchive zip, PayloadFile file)
        {
            var entry = zip.GetEntry(file.path);
            if (entry == null || entry.Length != file.size) throw new System.IO.InvalidDataException("配置包文件缺失：" + file.path);
            byte[] data; using (var stream = entry.Open()) using (var memory = new System.IO.MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
            if (!string.Equals(Hash(data), file.sha256, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("配置包校验失败：" + file.path);
            return data;
        }

        /// <summary>
        /// Only text_rewritable files are rewritten, and bytes that are not valid UTF-8 are
        /// returned unchanged. Source roots recorded in the manifest are replaced by this machine's
        /// roots. Codex home is mapped before home: if the source codex home lies under the source
        /// home, mapping home first would rewrite it before the codex mapping could match.
        /// </summary>
        private byte[] Relocate(PayloadFile file, byte[] bytes, InstallOptions options)
        {
            if (!file.text_rewritable) return bytes;
            string text; try { text = Utf8.GetString(bytes); } catch (DecoderFallbackException) { return bytes; }
            string original = text;
            text = MapPath(text, manifest.source_codex_home, codex);
            text = MapPath(text, manifest.source_localappdata, local);
            text = MapPath(text, manifest.source_home, home);
            // config.toml is merged with the config already on disk, if one exists. The strict
            // decoder here is outside the try, so an existing config that is not valid UTF-8
            // throws and stops the apply.
            if (file.path == "codex/config.toml")
            {
                var existingConfig = System.IO.File.Exists(System.IO.Path.Combine(codex, "config.toml")) ? Utf8.GetString(System.IO.File.ReadAllBytes(System.IO.Path.Combine(codex, "config.toml"))) : "";
                text = ConfigMerge.Merge(text, existingConfig, options.ApiToken, codex, PromptFile(options.PromptMode));
            }
            // Unchanged text keeps the original array, so its hash still equals the manifest
            // entry. Changed text is re-encoded as UTF-8 without a BOM.
            return text == original ? bytes : new UTF8Encoding(false).GetBytes(text);
        }

        /// <summary>
        /// Replaces three spellings of the source path: doubled backslashes as written in JSON or
        /// TOML strings, forward slashes, and the raw form. For example, with source C:\Users\a and
        /// destination D:\h, "C:\\Users\\a\\x" becomes "D:\\h\\x" and "C:/Users/a/x" becomes
        /// "D:/h/x".
        /// </summary>
        private static string MapPath(string text, string source, string destination)
        {
            if (string.IsNullOrWhiteSpace(source) || string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return text;
            text = ReplaceIgnoreCase(text, source.Replace("\\", "\\\\"), destination.Replace("\\", "\\\\"));
            text = ReplaceIgnoreCase(text, source.Replace('\\', '/'), destination.Replace('\\', '/'));
            return ReplaceIgnoreCase(text, source, destination);
        }
        /// <summary>
        /// The source is escaped into a literal pattern. A MatchEvaluator is used so a '$' in the
        /// destination is inserted as is and not read as a group reference.
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string source, string target) { return System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(source), _ => target, System.Text.RegularExpressions.RegexOptions.IgnoreCase); }

        /// <summary>
        /// Runs in three phases. Planning compares current files with the relocated payload bytes.
        /// Backup copies every planned target and records the journal. Writing replaces targets one
        /// by one and checks each. Any exception after writing begins undoes the files written so
        /// far.
        /// </summary>
        internal string ApplyCore(InstallOptions options, Action<int, string> progress)
        {
            ValidateOptions(options);
            if (!manifest.files.Any(f => f.group == "prompts" && f.path == "codex/prompts/" + PromptFile(options.PromptMode))) throw new System.IO.InvalidDataException("所选模式的提示词尚未发布，请稍后重试。");
            // A journal left in applying, restoring or rollback-incomplete state blocks new
            // deployments. Only complete deployments may be layered on.
            if (RecoveryJournals().Any(p => p.Value.status != "complete")) throw new System.InvalidOperationException("上次部署或还原尚未完成，请先一键还原，再进行新部署。");
            Report(progress, 0, "正在核对下载配置…");
            var planned = new System.Collections.Generic.List<PlannedFile>();
            var initialDirectories = new System.Collections.Generic.Dictionary<string, BackupDirectory>(StringComparer.OrdinalIgnoreCase);
            using (var zip = OpenPayload())
            {
                var files = manifest.files.Where(f => Selected(f, options)).ToList();
                // Timestamps and attributes are captured before any file is read for hashing.
                // Those reads can change last-access times, and this earlier snapshot is what is
                // kept for restore.
                var initialMetadata = files.ToDictionary(f => f.path, f => Metadata(TargetFor(f.path)));
                // Parent directories are captured before anything is written, so each one's
                // existed flag reflects the state before deployment.
                foreach (var directory in CaptureDirectories(files.Select(f => TargetFor(f.path)))) initialDirectories[directory.target] = directory;
                for (int index = 0; index < files.Count; index++)
                {
                    // initialHash becomes ExpectedHash. The backup phase compares against it to
                    // detect edits made during planning.
                    var file = files[index]; var target = TargetFor(file.path); var initialHash = System.IO.File.Exists(target) ? HashFile(target) : null;
                    var bytes = Relocate(file, ReadEntry(zip, file), options);
                    // Files whose current content already equals the relocated bytes are skipped,
                    // so they are neither backed up nor rewritten.
                    if (!System.IO.File.Exists(target) || !string.Equals(HashFile(target), Hash(bytes), StringComparison.OrdinalIgnoreCase)) planned.Add(new PlannedFile { Target = target, Bytes = bytes, ExpectedHash = initialHash, InitialMetadata = initialMetadata[file.path] });
                    // Planning fills 0–35 percent; for example, the second of four files reports 2
                    // * 35 / 4 = 17.
                    Report(progress, (index + 1) * 35 / files.Count, "正在核对配置和技能…");
                }
            }
            // Routing CLAUDE.md to the skills requires selecting skills or an existing RULES.md.
            // Any earlier marked block is stripped together with its trailing whitespace, and the
            // new block is appended after a blank line. For example, existing text "notes\r\n"
            // becomes "notes\r\n\r\n" followed by the block; an empty file receives only the
            // block.
            if (options.Claude)
            {
                if (!options.Skills && !System.IO.File.Exists(System.IO.Path.Combine(reverse, "RULES.md"))) throw new System.InvalidOperationException("请同时选择技能与资源，再同步 Claude。");
                string target = System.IO.Path.Combine(claude, "CLAUDE.md"); GuardTarget(target);
                var initialMetadata = Metadata(target);
                var initialHash = System.IO.File.Exists(target) ? HashFile(target) : null;
                // Directories already captured for payload files keep their first snapshot.
                foreach (var directory in CaptureDirectories(new[] { target })) if (!initialDirectories.ContainsKey(directory.target)) initialDirectories[directory.target] = directory;
                string existing = System.IO.File.Exists(target) ? System.IO.File.ReadAllText(target, Encoding.UTF8) : "";
                string stripped = System.Text.RegularExpressions.Regex.Replace(existing, "(?s)<!-- BEGIN QUASATIA REVERSE-SKILL -->.*?<!-- END QUASATIA REVERSE-SKILL -->\\s*", "").TrimEnd();
                string block = "<!-- BEGIN QUASATIA REVERSE-SKILL -->\r\nFor reverse-engineering tasks, read and follow `" + System.IO.Path.Combine(reverse, "RULES.md") + "`.\r\nSkill resources: `" + reverse + "`.\r\n<!-- END QUASATIA REVERSE-SKILL -->\r\n";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes((stripped.Length > 0 ? stripped + "\r\n\r\n" : "") + block);
                if (!System.IO.File.Exists(target) || HashFile(target) != Hash(bytes)) planned.Add(new PlannedFile { Target = target, Bytes = bytes, ExpectedHash = initialHash, InitialMetadata = initialMetadata });
            }
            // When config is selected, the instructions file named by the resulting config must
            // already exist or be part of this deployment. If config.toml is neither planned nor
            // on disk, ReadAllText throws FileNotFoundException.
            if (options.Config)
            {
                var plannedConfig = planned.FirstOrDefault(p => p.Target.Equals(System.IO.Path.Combine(codex, "config.toml"), StringComparison.OrdinalIgnoreCase));
                string text = plannedConfig != null ? Utf8.GetString(plannedConfig.Bytes) : System.IO.File.ReadAllText(System.IO.Path.Combine(codex, "config.toml"), Encoding.UTF8);
                string promptPath = ConfigMerge.InstructionsPath(text, home, codex);
                if (!string.IsNullOrEmpty(promptPath) && !System.IO.File.Exists(promptPath) && !planned.Any(p => p.Target.Equals(promptPath, StringComparison.OrdinalIgnoreCase))) throw new System.InvalidOperationException("配置引用的提示词尚未安装，请同时选择提示词。\r\n" + promptPath);
            }
            // When nothing differs, no backup folder or journal is created.
            if (planned.Count == 0) { Report(progress, 100, "当前配置已是此版本。"); return "当前配置已是此版本，无需重复更新。"; }
            // Directory records are rebuilt for planned targets only, but the pre-planning
            // snapshot is reused wherever one exists.
            var directories = CaptureDirectories(planned.Select(f => f.Target)).Select(d => initialDirectories.ContainsKey(d.target) ? initialDirectories[d.target] : d).ToList();
            GuardNoLinks(BackupRoot); System.IO.Directory.CreateDirectory(BackupRoot);
            // The folder name is a UTC timestamp to 100 ns, then six hex characters from a new
            // GUID. Ordinal order follows creation time, and names stay unique within one tick.
            string folder = System.IO.Path.Combine(BackupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            System.IO.Directory.CreateDirectory(folder);
            // payload_id is the SHA-256 of the serialized manifest. created_directories lists the
            // captured directories that did not exist, and cleanup may later remove those.
            var journal = new BackupJournal { schema_version = 2, status = "preparing", created_at = DateTimeOffset.UtcNow.ToString("o"), items = new System.Collections.Generic.List<BackupItem>(), payload_id = Hash(System.Text.Encoding.UTF8.GetBytes(json.Serialize(manifest))), codex_root = codex, reverse_root = reverse, claude_root = claude, directories = directories, created_directories = directories.Where(d => !d.existed).Select(d => d.target).ToList() };
            for (int index = 0; index < planned.Count; index++)
            {
                var planned_file = planned[index];
                // Backups are numbered by plan index; index 12 becomes files/000012.bin.
                string backup = "files/" + index.ToString("D6") + ".bin";
                var item = CaptureFile(folder, planned_file.Target, backup);
                // The journal is not saved yet at this point. An abort here leaves a folder
                // without journal.json, which RecoveryJournals skips.
                if (!SameHash(item.before_hash, planned_file.ExpectedHash)) throw new System.IO.IOException("配置在备份前发生变化，请关闭相关编辑器后重试。");
                if (item.existed && planned_file.InitialMetadata.existed && (item.before_attributes != planned_file.InitialMetadata.before_attributes || item.before_write_utc != planned_file.InitialMetadata.before_write_utc || item.before_creation_utc != planned_file.InitialMetadata.before_creation_utc)) throw new System.IO.IOException("配置属性在备份前发生变化，请关闭相关编辑器后重试。");
                // The pre-planning metadata replaces what CaptureFile just read, since the hashing
                // reads in between may have changed access times.
                if (item.existed && planned_file.InitialMetadata.existed) { item.before_attributes = planned_file.InitialMetadata.before_attributes; item.before_creation_utc = planned_file.InitialMetadata.before_creation_utc; item.before_write_utc = planned_file.InitialMetadata.before_write_utc; item.before_access_utc = planned_file.InitialMetadata.before_access_utc; }
                item.after_hash = Hash(planned_file.Bytes);
                journal.items.Add(item);
            }
            // The journal is first stored as "preparing", which RecoveryJournals ignores, and only
            // then as "applying", which marks the deployment as one that must be finished or
            // restored.
            SaveJournal(folder, journal);
            int done = 0;
            try
            {
                journal.status = "applying"; SaveJournal(folder, journal);
                while (done < planned.Count)
                {
                    var item = journal.items[done];
                    GuardTarget(item.target);
                    // Each write requires the target to be still absent, or still present with its
                    // backed-up hash. Anything else means another program changed it, and the
                    // apply aborts into rollback.
                    if ((!item.existed && !System.IO.File.Exists(item.target)) || (item.existed && System.IO.File.Exists(item.target) && HashFile(item.target) == item.before_hash))
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(item.target));
                        // done is incremented before the write, so if AtomicWrite or the check
                        // fails, rollback also covers this file. RestoreItem accepts either its
                        // old or its new hash.
                        done++; ClearReadOnly(item.target);
                        AtomicWrite(item.target, planned[done - 1].Bytes);
                        // Reading the file back confirms that it holds exactly the planned bytes.
                        if (HashFile(item.target) != item.after_hash) throw new System.IO.IOException("写入校验失败。");
                        // Writing fills 35–100 percent; for example, 3 of 6 files gives 35 + 195 /
                        // 6 = 67.
                        Report(progress, 35 + done * 65 / planned.Count, "正在更新 " + done + " / " + planned.Count);
                    }
                    else throw new System.IO.IOException("配置在更新过程中发生变化，请关闭相关编辑器后重试。");
                }
                journal.status = "complete"; SaveJournal(folder, journal);
                Report(progress, 100, "更新完成，重启 Codex 后生效。");
                return "已更新 " + planned.Count + " 个文件。重启 Codex 后生效。\r\n备份：" + folder;
            }
            catch
            {
                bool clean = true;
                // Written files are undone newest first, and a file changed since it was written
                // is left as it is. Every failure marks the rollback incomplete, and that status
                // stays recoverable and blocks new deployments.
                for (int i = done - 1; i >= 0; i--) { try { RestoreItem(folder, journal.items[i], false); } catch { clean = false; } }
                try { CleanupDirectories(journal); } catch { clean = false; }
                journal.status = clean ? "rolled-back" : "rollback-incomplete"; SaveJournal(folder, journal);
                throw;
            }
        }

        /// <summary>
        /// The release and its manifest are copied into the folder once, while a package is loaded
        /// and before the journal. The journal is always rewritten atomically, last.
        /// </summary>
        private void SaveJournal(string folder, BackupJournal journal)
        {
            if (packageRelease != null && packageManifest != null && !System.IO.File.Exists(System.IO.Path.Combine(folder, "cloud-release.json")))
            {
                AtomicWrite(System.IO.Path.Combine(folder, "cloud-manifest.json"), packageManifest);
                AtomicWrite(System.IO.Path.Combine(folder, "cloud-release.json"), System.Text.Encoding.UTF8.GetBytes(json.Serialize(packageRelease)));
            }
            AtomicWrite(System.IO.Path.Combine(folder, "journal.json"), System.Text.Encoding.UTF8.GetBytes(json.Serialize(journal)));
        }

        /// <summary>
        /// Restores the newest recoverable journal, whatever its status. The current files are
        /// first saved into a restore-… checkpoint subfolder. RecoveryJournals scans only direct
        /// children of BackupRoot, so that checkpoint journal is never listed as a deployment.
        /// </summary>
        internal string RestoreCore(Action<int, string> progress)
        {
            var latest = RecoveryJournals().FirstOrDefault();
            if (latest.Value == null) throw new System.InvalidOperationException("还没有可恢复的备份。");
            string folder = latest.Key;
            var journal = latest.Value;
            ValidateJournal(folder, journal);
            Report(progress, 0, "已核对原始备份，正在保存还原前的当前文件…");
            string checkpointId = "restore-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string checkpointFolder = System.IO.Path.Combine(folder, checkpointId);
            System.IO.Directory.CreateDirectory(checkpointFolder);
            var checkpoint = new BackupJournal { schema_version = 2, status = "checkpoint", created_at = DateTimeOffset.UtcNow.ToString("o"), items = new System.Collections.Generic.List<BackupItem>() };
            // Checkpoint items are added in journal order. The restore loop relies on
            // checkpoint.items[index] describing the same target as journal.items[index].
            foreach (var item in journal.items) RestoreFileUse.Run(item.target, () => checkpoint.items.Add(CaptureFile(checkpointFolder, item.target, "files/" + checkpoint.items.Count.ToString("D6") + ".bin")));
            SaveJournal(checkpointFolder, checkpoint);
            journal.restore_checkpoint = checkpointId;
            // Saved as "restoring" with the checkpoint id before anything is overwritten, so an
            // interrupted restore is listed again and can be rerun.
            journal.status = "restoring"; SaveJournal(folder, journal);
            for (int index = journal.items.Count - 1; index >= 0; index--)
            {
                var item = journal.items[index]; var captured = checkpoint.items[index]; GuardTarget(item.target);
                // If attributes, write time or content changed since the checkpoint, the restore
                // stops and keeps the current file. The status stays restoring.
                RestoreFileUse.Run(item.target, () => { if (!MatchesCurrent(captured)) throw new System.IO.IOException("还原过程中有文件被其它程序修改，当前内容已保留。关闭编辑器后再次一键还原。文件：" + item.target); });
                // checkCurrent is true, so the backup overwrites the file even when it no longer
                // matches the deployed hash. Metadata is restored only for schema 2 journals.
                RestoreFileUse.Run(item.target, () => RestoreItem(folder, item, true, journal.schema_version >= 2));
                // The journal is saved every 32 items and after the last one. With 70 items that
                // is after the 32nd, 64th and 70th restore.
                item.restored = true; if ((journal.items.Count - index) % 32 == 0 || index == 0) SaveJournal(folder, journal);
                // File restores fill 0–95 percent; for example, 5 of 10 gives 5 * 95 / 10 = 47.
                Report(progress, (journal.items.Count - index) * 95 / journal.items.Count, "正在恢复原配置…");
            }
            var retainedDirectories = new System.Collections.Generic.List<string>();
            int retained = CleanupDirectories(journal, retainedDirectories);
            // "restored" is not a recoverable status, so the next restore chooses the deployment
            // before this one.
            journal.status = "restored"; SaveJournal(folder, journal);
            Report(progress, 100, "最近一次部署已还原。");
            return "已恢复最近一次部署前的文件和配置。重启 Codex 后生效。\r\n还原前文件备份：" + checkpointFolder + (retained > 0 ? "\r\n文件恢复已完成；以下目录因保留个人文件、占用或属性写入受限而保留，不影响已恢复的文件：\r\n" + string.Join("\r\n", retainedDirectories) : "");
        }

        /// <summary>
        /// A backup of a file that existed must still exist and hash to before_hash. For a file
        /// that did not exist, the path is returned unchecked and never read.
        /// </summary>
        private string ValidateBackup(string folder, BackupItem item)
        {
            string backupPath = BackupPath(folder, item.backup);
            if (item.existed && (!System.IO.File.Exists(backupPath) || HashFile(backupPath) != item.before_hash)) throw new System.IO.InvalidDataException("备份校验失败。");
            return backupPath;
        }
        /// <summary>
        /// Returns early without rewriting when the target already holds its backed-up state, so
        /// reruns do nothing. In rollback (checkCurrent false), a file that is neither original nor
        /// freshly deployed is left alone and the call throws. A file that did not exist before is
        /// deleted.
        /// </summary>
        private void RestoreItem(string folder, BackupItem item, bool checkCurrent, bool restoreMetadata = true)
        {
            GuardTarget(item.target);
            string backup = ValidateBackup(folder, item);
            string current = System.IO.File.Exists(item.target) ? HashFile(item.target) : null;
            bool alreadyRestored = item.existed ? SameHash(current, item.before_hash) : current == null;
            if (!alreadyRestored && !checkCurrent && !SameHash(current, item.after_hash)) throw new System.IO.IOException("文件已更改，保留当前内容：" + item.target);
            if (!alreadyRestored)
            {
                ClearReadOnly(item.target);
                if (item.existed) { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(item.target)); AtomicWrite(item.target, System.IO.File.ReadAllBytes(backup)); }
                else System.IO.File.Delete(item.target);
            }
            if (item.existed ? HashFile(item.target) != item.before_hash : System.IO.File.Exists(item.target)) throw new System.IO.IOException("恢复校验失败。");
            // Year 1601 is the start of Windows file time. An older value means no metadata was
            // captured, for example DateTime's default of year 1.
            if (item.existed && restoreMetadata && item.before_creation_utc.Year >= 1601) RestoreMetadata(item);
        }

        /// <summary>
        /// Ignores case, and two nulls count as equal, which covers a file absent at both checks.
        /// </summary>
        private static bool SameHash(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// File.Delete and several attribute and time setters fail on read-only files, so the flag
        /// is cleared first.
        /// </summary>
        private static void ClearReadOnly(string target)
        {
            if (System.IO.File.Exists(target)) System.IO.File.SetAttributes(target, System.IO.File.GetAttributes(target) & ~System.IO.FileAttributes.ReadOnly);
        }
        /// <summary>
        /// The original attributes are set last, so a read-only original does not block the
        /// timestamp writes.
        /// </summary>
        private static void RestoreMetadata(BackupItem item)
        {
            ClearReadOnly(item.target);
            System.IO.File.SetCreationTimeUtc(item.target, item.before_creation_utc);
            System.IO.File.SetLastWriteTimeUtc(item.target, item.before_write_utc);
            System.IO.File.SetLastAccessTimeUtc(item.target, item.before_access_utc);
            System.IO.File.SetAttributes(item.target, item.before_attributes);
        }

        /// <summary>
        /// Each direct subfolder of BackupRoot with a journal.json is parsed. One unreadable
        /// journal, missing status or unknown status fails the whole scan and blocks both summary
        /// and restore. Preparing, rolled-back and restored journals are left out. Results are
        /// ordered newest created_at first, with ties broken by folder name in descending ordinal
        /// order.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, BackupJournal>> RecoveryJournals()
        {
            var results = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, BackupJournal>>();
            GuardNoLinks(BackupRoot);
            if (!System.IO.Directory.Exists(BackupRoot)) return results;
            var recoverable = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, BackupJournal>>();
            foreach (var folder in System.IO.Directory.GetDirectories(BackupRoot))
            {
                GuardNoLinks(folder);
                string file = System.IO.Path.Combine(folder, "journal.json");
                if (!System.IO.File.Exists(file)) continue;
                GuardNoLinks(file);
                BackupJournal journal;
                try { journal = json.Deserialize<BackupJournal>(System.IO.File.ReadAllText(file, Encoding.UTF8)); } catch (Exception ex) { throw new System.IO.InvalidDataException("备份清单损坏：" + folder, ex); }
                if (journal == null || string.IsNullOrEmpty(journal.status)) throw new System.IO.InvalidDataException("备份清单缺少状态：" + folder);
                if (!new[] { "preparing", "complete", "restoring", "applying", "rollback-incomplete", "rolled-back", "restored" }.Contains(journal.status)) throw new System.IO.InvalidDataException("备份清单状态异常：" + folder);
                if (new[] { "complete", "restoring", "applying", "rollback-incomplete" }.Contains(journal.status)) recoverable.Add(new System.Collections.Generic.KeyValuePair<string, BackupJournal>(folder, journal));
            }
            foreach (var entry in recoverable)
            {
                DateTimeOffset created;
                // Every timestamp is validated first, so Parse inside the sort cannot throw
                // partway through.
                if (!DateTimeOffset.TryParse(entry.Value.created_at, out created)) throw new System.IO.InvalidDataException("备份清单时间异常：" + entry.Key);
            }
            return recoverable.OrderByDescending(p => DateTimeOffset.Parse(p.Value.created_at).UtcDateTime).ThenByDescending(p => p.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Checks a journal against this instance's roots and against the manifest saved with it
        /// before anything is restored. Each item must be unique, guarded, inside that release's
        /// file set, carry well-formed hashes, and have a verified backup. Directory entries must
        /// enclose some item and stay within the allowed roots.
        /// </summary>
        private void ValidateJournal(string folder, BackupJournal journal)
        {
            GuardNoLinks(folder);
            if (journal.schema_version < 0 || journal.schema_version > 2 || journal.items == null || journal.items.Count == 0) throw new System.IO.InvalidDataException("备份清单格式异常。");
            DateTimeOffset created; if (!DateTimeOffset.TryParse(journal.created_at, out created)) throw new System.IO.InvalidDataException("备份清单时间异常。");
            // Schema 2 journals record their roots. A backup made with different codex, reverse or
            // claude directories is refused.
            if (journal.schema_version >= 2 && (!SameHash(journal.codex_root, codex) || !SameHash(journal.reverse_root, reverse) || !SameHash(journal.claude_root, claude) || !ValidHash(journal.payload_id))) throw new System.IO.InvalidDataException("备份属于不同配置目录，请在原环境中还原。");
            if (journal.schema_version >= 2 && (journal.directories == null || journal.created_directories == null)) throw new System.IO.InvalidDataException("备份目录清单缺失。");
            var seenTargets = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenBackups = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var restorePayload = RestoreManifest(folder);
            var expectedTargets = new System.Collections.Generic.HashSet<string>(restorePayload.files.Select(f => TargetFor(f.path)), StringComparer.OrdinalIgnoreCase);
            // Restore-only paths must be files directly inside codex/prompts;
            // "codex/prompts/old.md" is accepted and "codex/prompts/a/b.md" is rejected.
            if (restorePayload.restore_only_paths != null) foreach (var path in restorePayload.restore_only_paths) { if (path == null || !path.StartsWith("codex/prompts/", StringComparison.Ordinal) || path.Substring("codex/prompts/".Length).Contains("/")) throw new System.IO.InvalidDataException("历史提示词还原清单异常。"); expectedTargets.Add(TargetFor(path)); }
            expectedTargets.Add(System.IO.Path.Combine(claude, "CLAUDE.md"));
            foreach (var item in journal.items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.target) || !seenTargets.Add(System.IO.Path.GetFullPath(item.target))) throw new System.IO.InvalidDataException("备份目标缺失或重复。");
                GuardTarget(item.target);
                if (!expectedTargets.Contains(item.target)) throw new System.IO.InvalidDataException("备份目标不属于部署文件清单。");
                if (System.IO.Directory.Exists(item.target)) throw new System.IO.InvalidDataException("文件目标已变成目录：" + item.target);
                // after_hash is always 64 hex characters. before_hash must be valid when the file
                // existed and null when it did not.
                if (!ValidHash(item.after_hash) || (item.existed && !ValidHash(item.before_hash)) || (!item.existed && item.before_hash != null)) throw new System.IO.InvalidDataException("备份校验字段异常。");
                if (!seenBackups.Add(BackupPath(folder, item.backup))) throw new System.IO.InvalidDataException("备份文件路径重复。");
                ValidateBackup(folder, item);
                if (journal.schema_version >= 2 && item.existed) ValidateMetadata(item.before_attributes, item.before_creation_utc, item.before_write_utc, item.before_access_utc);
            }
            var directories = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in journal.directories ?? new System.Collections.Generic.List<BackupDirectory>())
            {
                // Each directory must be a strict ancestor of at least one item's target and
                // appear only once.
                if (directory == null || string.IsNullOrWhiteSpace(directory.target) || !directories.Add(directory.target) || !journal.items.Any(i => Under(i.target, directory.target))) throw new System.IO.InvalidDataException("目录备份范围异常。");
                if (!DirectoryTargetAllowed(directory.target)) throw new System.IO.InvalidDataException("目录备份路径越界。");
                GuardNoLinks(directory.target);
                if (System.IO.File.Exists(directory.target)) throw new System.IO.InvalidDataException("目录目标已变成文件。");
                if (directory.existed) ValidateMetadata(directory.attributes & ~System.IO.FileAttributes.Directory, directory.creation_utc, directory.write_utc, directory.access_utc);
            }
            // Every created directory must match a directory entry marked as not existing. This
            // match is ordinal and case-sensitive.
            foreach (var directory in journal.created_directories ?? new System.Collections.Generic.List<string>())
                if (journal.directories == null || !journal.directories.Any(d => !d.existed && d.target == directory)) throw new System.IO.InvalidDataException("新增目录清单异常。");
        }

        /// <summary>
        /// Accepts exactly the 64-character hex form that Hash and HashFile produce, in either
        /// case.
        /// </summary>
        internal static bool ValidHash(string value) { return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-fA-F]{64}$"); }
        /// <summary>
        /// Allows codex, reverse and their descendants, and the claude directory itself. It also
        /// allows ancestors of codex that lie strictly under home or local, and reverse's parent
        /// when that lies under local. For example, with home C:\U and codex C:\U\a\.codex, C:\U\a
        /// is allowed and C:\U is not.
        /// </summary>
        private bool DirectoryTargetAllowed(string path)
        {
            if (!System.IO.Path.IsPathRooted(path) || !SameHash(System.IO.Path.GetFullPath(path), path)) return false;
            if (SameHash(path, codex) || Under(path, codex) || SameHash(path, reverse) || Under(path, reverse) || SameHash(path, claude)) return true;
            if (Under(codex, path) && (Under(path, home) || Under(path, local))) return true;
            return SameHash(path, System.IO.Path.GetDirectoryName(reverse)) && Under(path, local);
        }
        /// <summary>
        /// File records may not carry directory or reparse-point attributes, and each time must be
        /// at or after 1601.
        /// </summary>
        private static void ValidateMetadata(System.IO.FileAttributes attributes, DateTime creation, DateTime write, DateTime access)
        {
            if ((attributes & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) != 0 || creation.Year < 1601 || write.Year < 1601 || access.Year < 1601) throw new System.IO.InvalidDataException("备份文件属性或时间异常。");
        }

        /// <summary>
        /// The relative name must not be rooted and must contain no ':' and no empty, "." or ".."
        /// segments. For example, "files/000003.bin" becomes folder\files\000003.bin, which must
        /// lie strictly inside the folder.
        /// </summary>
        private static string BackupPath(string folder, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || System.IO.Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split(new[] { '/', '\\' }).Any(p => p == ".." || p == "." || p.Length == 0)) throw new System.IO.InvalidDataException("备份路径异常。");
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, relative.Replace('/', '\\')));
            if (!Under(path, folder)) throw new System.IO.InvalidDataException("备份路径越界。");
            GuardNoLinks(path); return path;
        }

        /// <summary>
        /// The file is held open with FileShare.Read while its metadata and content are read, so
        /// opening fails if another process has it open for writing. The copy is written atomically
        /// and re-hashed. A missing target yields an item with existed false and no backup file.
        /// </summary>
        private BackupItem CaptureFile(string folder, string target, string backup)
        {
            GuardTarget(target);
            if (System.IO.Directory.Exists(target)) throw new System.IO.IOException("文件位置已变成目录：" + target);
            var item = new BackupItem { target = target, backup = backup, existed = System.IO.File.Exists(target) };
            if (!item.existed) return item;
            using (var source = new System.IO.FileStream(target, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                item.before_attributes = System.IO.File.GetAttributes(target); item.before_creation_utc = System.IO.File.GetCreationTimeUtc(target); item.before_write_utc = System.IO.File.GetLastWriteTimeUtc(target); item.before_access_utc = System.IO.File.GetLastAccessTimeUtc(target);
                using (var memory = new System.IO.MemoryStream())
                {
                    source.CopyTo(memory);
                    byte[] bytes = memory.ToArray();
                    item.before_hash = Hash(bytes);
                    string backupPath = BackupPath(folder, backup);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(backupPath));
                    AtomicWrite(backupPath, bytes);
                    if (!SameHash(HashFile(backupPath), item.before_hash)) throw new System.IO.IOException("当前文件备份校验失败。");
                    return item;
                }
            }
        }
        /// <summary>
        /// Records existence, attributes and timestamps without opening the content.
        /// </summary>
        private static BackupItem Metadata(string target)
        {
            var item = new BackupItem { target = target, existed = System.IO.File.Exists(target) };
            if (item.existed) { item.before_attributes = System.IO.File.GetAttributes(target); item.before_creation_utc = System.IO.File.GetCreationTimeUtc(target); item.before_write_utc = System.IO.File.GetLastWriteTimeUtc(target); item.before_access_utc = System.IO.File.GetLastAccessTimeUtc(target); }
            return item;
        }

        /// <summary>
        /// Compares only attributes, last write time and content. Creation and access times are not
        /// compared, because reading them can change them.
        /// </summary>
        private bool MatchesCurrent(BackupItem captured)
        {
            GuardTarget(captured.target);
            if (System.IO.Directory.Exists(captured.target)) return false;
            if (!captured.existed) return !System.IO.File.Exists(captured.target);
            return System.IO.File.Exists(captured.target) && System.IO.File.GetAttributes(captured.target) == captured.before_attributes && System.IO.File.GetLastWriteTimeUtc(captured.target) == captured.before_write_utc && SameHash(HashFile(captured.target), captured.before_hash);
        }
        /// <summary>
        /// Walks up from each file's directory and records missing directories plus the first
        /// existing ancestor, then stops. The walk also stops at home, at local, at an already
        /// recorded path or at a disallowed path. For example, writing codex\skills\new\a.md when
        /// only skills exists records new (existed false) and skills (existed true).
        /// </summary>
        private System.Collections.Generic.List<BackupDirectory> CaptureDirectories(System.Collections.Generic.IEnumerable<string> files)
        {
            var groups = new System.Collections.Generic.Dictionary<string, BackupDirectory>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                GuardTarget(file);
                for (var path = System.IO.Path.GetDirectoryName(file); !string.IsNullOrEmpty(path) && path != home && path != local && !groups.ContainsKey(path) && DirectoryTargetAllowed(path); path = System.IO.Path.GetDirectoryName(path))
                {
                    bool existed = System.IO.Directory.Exists(path);
                    GuardNoLinks(path);
                    if (System.IO.File.Exists(path)) throw new System.IO.IOException("目录位置已被文件占用：" + path);
                    var item = new BackupDirectory { target = path, existed = existed };
                    if (existed) { item.attributes = System.IO.File.GetAttributes(path); item.creation_utc = System.IO.Directory.GetCreationTimeUtc(path); item.write_utc = System.IO.Directory.GetLastWriteTimeUtc(path); item.access_utc = System.IO.Directory.GetLastAccessTimeUtc(path); }
                    groups.Add(path, item);
                    if (existed) break;
                }
            }
            return groups.Values.ToList();
        }
        /// <summary>
        /// Longer paths are handled first, so children come before their parents. Created
        /// directories are deleted only when empty. Existing ones get back their times and
        /// attributes, since writing inside them changed those.
        /// </summary>
        private int CleanupDirectories(BackupJournal journal, System.Collections.Generic.List<string> retainedDirectories = null)
        {
            int retained = 0;
            foreach (var directory in (journal.directories ?? new System.Collections.Generic.List<BackupDirectory>()).OrderByDescending(d => d.target.Length))
            {
                GuardNoLinks(directory.target);
                if (!System.IO.Directory.Exists(directory.target)) continue;
                try { RestoreFileUse.Run(directory.target, () => {
                    if (!directory.existed)
                    {
                        if (!System.IO.Directory.EnumerateFileSystemEntries(directory.target).Any())
                        {
                            // Resetting attributes to Normal clears read-only, which would block
                            // the delete.
                            System.IO.File.SetAttributes(directory.target, System.IO.FileAttributes.Normal);
                            System.IO.Directory.Delete(directory.target);
                        }
                        else { retained++; retainedDirectories?.Add(directory.target + " — 含有未部署的文件，已保留"); }
                    }
                    else
                    {
                        System.IO.Directory.SetCreationTimeUtc(directory.target, directory.creation_utc);
                        System.IO.Directory.SetLastWriteTimeUtc(directory.target, directory.write_utc);
                        System.IO.Directory.SetLastAccessTimeUtc(directory.target, directory.access_utc);
                        System.IO.File.SetAttributes(directory.target, directory.attributes);
                    }
                }); }
                catch (Exception ex) when (retainedDirectories != null && (ex is RestoreFileBusyException || ((ex is System.IO.IOException || ex is System.UnauthorizedAccessException) && new[] { 5, 32, 33, 145 }.Contains(ex.HResult & 0xffff)))) { retained++; retainedDirectories.Add(directory.target + " — 目录保留或目录属性未回写：" + ex.Message); }
            }
            return retained;
        }

        /// <summary>
        /// Checks the path and every ancestor up to the drive root. Parts that do not exist are
        /// skipped.
        /// </summary>
        private static void GuardNoLinks(string target)
        {
            for (string path = target; !string.IsNullOrEmpty(path); path = System.IO.Path.GetDirectoryName(path))
                if ((System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("路径包含链接：" + path);
        }
        private static void Report(Action<int, string> progress, int percent, string message) { if (progress != null) progress(percent, message); }
        /// <summary>
        /// Lowercase hex SHA-256, the format stored in journals and compared with ValidHash.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        internal static string HashFile(string path) { using (var stream = System.IO.File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The temporary file sits in the target's directory, so Replace and Move stay on one
        /// volume. CreateNew never reuses an existing name, and Flush(true) pushes the data to disk
        /// before the swap. A temporary file left by a failure is removed in finally.
        /// </summary>
        private static void AtomicWrite(string target, byte[] bytes)
        {
            string temp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target), ".wj-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            try
            {
                using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (System.IO.File.Exists(target)) System.IO.File.Replace(temp, target, null); else System.IO.File.Move(temp, target);
            }
            finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
        }
        /// <summary>
        /// Refreshes the session, verifies the release, downloads the package and checks its bytes.
        /// The embedded manifest.json must be 1 byte to 4 MiB and match the release's manifest
        /// hash. It then replaces the shared manifest before VerifyPayload, so a later failure
        /// still leaves the downloaded manifest in place. Progress reports 0, 20 and 35 percent.
        /// </summary>
        private void LoadOnlinePackage(Action<int, string> progress)
        {
            Report(progress, 0, "正在确认设备状态并申请下载凭据…");
            var session = online.Refresh(); packageRelease = session.release;
            var metadata = cloud.VerifyRelease(packageRelease);
            packageBytes = online.Download(session, metadata, progress);
            ReleaseVerifier.VerifyPackageBytes(packageBytes, metadata);
            PackageVersion = metadata.version; Report(progress, 20, "正在核对资源包清单…");
            using (var zip = OpenPayload())
            {
                var manifestEntry = zip.GetEntry("manifest.json"); if (manifestEntry == null || manifestEntry.Length < 1 || manifestEntry.Length > 4194304) throw new System.IO.InvalidDataException("资源包清单异常。");
                using (var stream = manifestEntry.Open()) using (var memory = new System.IO.MemoryStream()) { stream.CopyTo(memory); packageManifest = memory.ToArray(); }
            }
            if (ReleaseVerifier.Sha256(packageManifest) != metadata.manifest_sha256) throw new System.IO.InvalidDataException("资源包清单校验失败。");
            manifest = ParseCloudManifest(packageManifest);
            VerifyPayload();
            Snapshot = new SnapshotInfo { BuildDate = manifest.build_date, Model = manifest.model, PromptCount = manifest.prompt_count, SkillCount = manifest.skill_count, FileCount = manifest.files_count, TotalBytes = manifest.total_bytes };
            Report(progress, 35, "全部校验通过，准备备份部署…");
        }
        /// <summary>
        /// Limits are 1 to 10000 files, a total of 1 byte to 256 MiB, and 0 to 64 MiB per file,
        /// each with a valid hash. The sizes must sum to total_bytes; for example, sizes 10 and 20
        /// require a total of 30.
        /// </summary>
        private PayloadManifest ParseCloudManifest(byte[] bytes)
        {
            var parsed = json.Deserialize<PayloadManifest>(Utf8.GetString(bytes));
            if (parsed == null || parsed.schema_version != 1 || parsed.files == null || parsed.files.Count < 1 || parsed.files.Count > 10000 || parsed.files_count != parsed.files.Count || parsed.total_bytes < 1 || parsed.total_bytes > 268435456 || parsed.files.Any(f => f == null || f.size < 0 || f.size > 67108864 || !ValidHash(f.sha256)) || parsed.files.Sum(f => f.size) != parsed.total_bytes) throw new System.IO.InvalidDataException("更新包清单格式异常。");
            return parsed;
        }
        /// <summary>
        /// A backup folder with neither saved file is checked against the embedded bootstrap
        /// manifest, under the same limits. If only one of the two files is present, or either is
        /// too large (64 KiB for the release, 4 MiB for the manifest), the restore is refused.
        /// Otherwise the saved release is verified again and the manifest must match its hash.
        /// </summary>
        private PayloadManifest RestoreManifest(string folder)
        {
            string release = System.IO.Path.Combine(folder, "cloud-release.json"), manifestPath = System.IO.Path.Combine(folder, "cloud-manifest.json");
            if (!System.IO.File.Exists(release) && !System.IO.File.Exists(manifestPath)) return ParseCloudManifest(ReleaseVerifier.Resource("QuasatiaBootstrapManifest.json"));
            GuardNoLinks(release); GuardNoLinks(manifestPath);
            if (!System.IO.File.Exists(release) || !System.IO.File.Exists(manifestPath) || new System.IO.FileInfo(release).Length > 65536 || new System.IO.FileInfo(manifestPath).Length > 4194304) throw new System.IO.InvalidDataException("备份版本信息缺失或异常。");
            var signed = json.Deserialize<SignedRelease>(System.IO.File.ReadAllText(release, Encoding.UTF8));
            var metadata = cloud.VerifyRelease(signed);
            var bytes = System.IO.File.ReadAllBytes(manifestPath);
            if (ReleaseVerifier.Sha256(bytes) != metadata.manifest_sha256) throw new System.IO.InvalidDataException("备份文件清单校验失败。");
            return ParseCloudManifest(bytes);
        }
    }
}
