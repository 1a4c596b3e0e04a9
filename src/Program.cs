/*
 * Starts the application and holds ConfigMerge, which edits TOML-style configuration text. With
 * any command-line arguments, Main hands off to the diagnostic runner; otherwise it opens the main
 * form over a default ProfileInstaller. Merge rewrites or inserts the root-level
 * model_instructions_file assignment, keeping line endings, the BOM, indentation and all other
 * text. InstructionsPath reads that assignment back and resolves it to a full path. Both rely on
 * ValueState, a character scanner that tracks open strings and bracket nesting, so that headers or
 * keys inside a multiline value are not mistaken for real ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for OLE features such
        /// as the clipboard and drag and drop.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Both settings must be applied before the first window is created.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Any argument selects check mode, and its return value becomes the process exit code.
            if (args.Length > 0) return Diagnostics.Run(args);
            Application.Run(new SimpleMainForm(new ProfileInstaller())); return 0;
        }
    }
    internal static class ConfigMerge
    {
        /// <summary>
        /// A table name with the raw lines under it. The unnamed first section holds the lines
        /// before any header, and header lines themselves are not stored.
        /// </summary>
        private sealed class Section { internal string Name; internal List<string> Lines = new List<string>(); }
        /// <summary>
        /// Matches a [name] or [[name]] header with an optional trailing comment. Group 1 is the
        /// text between the outermost brackets, so for [[a]] it is [a].
        /// </summary>
        private static readonly Regex Header = new Regex(@"^\s*\[(.+)\]\s*(?:#.*)?$");
        /// <summary>
        /// Matches the key of a key = value line: a double-quoted key, a single-quoted key, or a
        /// bare key of letters, digits, underscores and hyphens. A dotted key such as a.b = 1 does
        /// not match. The match ends just after the equals sign, which is where value scanning
        /// begins.
        /// </summary>
        private static readonly Regex Assignment = new Regex("^\\s*(?:\"(?<quoted>[^\"]+)\"|'(?<quoted>[^']+)'|(?<bare>[A-Za-z0-9_-]+))\\s*=");
        private static string Key(Match match) { return match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["bare"].Value; }
        /// <summary>
        /// Removes quotes from name parts that would also be valid bare, so "mcp_servers".node_repl
        /// and mcp_servers.node_repl compare equal. Quoted parts containing other characters keep
        /// their quotes.
        /// </summary>
        private static string Canonical(string name) { return Regex.Replace(name, @"(?:\""([A-Za-z0-9_-]+)\""|'([A-Za-z0-9_-]+)')", m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value); }
        /// <summary>
        /// One assignment plus its continuation lines. Start and Count index the section's Lines,
        /// and Lines is a copy of that range.
        /// </summary>
        private sealed class AssignmentBlock { internal string Key; internal int Start, Count; internal List<string> Lines; }
        /// <summary>
        /// Incremental scanner fed one line at a time. Its flags persist between Feed calls, so a
        /// string or array opened on one line stays open on the next. Complete is true only when no
        /// string is open and every [ or { has been closed.
        /// </summary>
        private sealed class ValueState
        {
            private bool basic, literal, multiBasic, multiLiteral;
            private int brackets;
            internal bool Complete { get { return !basic && !literal && !multiBasic && !multiLiteral && brackets == 0; } }
            internal void Feed(string line)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    if (multiBasic)
                    {
                        // A backslash skips the next character, so an escaped quote cannot end the
                        // string.
                        if (ch == '\\') { i++; continue; }
                        // Closing needs three quotes on the same line.
                        if (ch == '"' && i + 2 < line.Length && line[i + 1] == '"' && line[i + 2] == '"') { multiBasic = false; i += 2; }
                        continue;
                    }
                    if (multiLiteral)
                    {
                        if (ch == '\'' && i + 2 < line.Length && line[i + 1] == '\'' && line[i + 2] == '\'') { multiLiteral = false; i += 2; }
                        continue;
                    }
                    if (basic) { if (ch == '\\') i++; else if (ch == '"') basic = false; continue; }
                    if (literal) { if (ch == '\'') literal = false; continue; }
                    // A # outside any string starts a comment, so the rest of the line is ignored.
                    if (ch == '#') break;
                    if (ch == '"' || ch == '\'')
                    {
                        // Three matching quotes open a multiline string. For example, a value
                        // starting """abc leaves Complete false until a later line contains """.
                        if (i + 2 < line.Length && line[i + 1] == ch && line[i + 2] == ch) { if (ch == '"') multiBasic = true; else multiLiteral = true; i += 2; }
                        else if (ch == '"') basic = true; else literal = true;
                        continue;
                    }
                    // Arrays and inline tables share one counter; for example, [1, {a = 2}] moves
                    // it through 1, 2, 1 and back to 0.
                    if (ch == '[' || ch == '{') brackets++;
                    if (ch == ']' || ch == '}') brackets--;
                }
            }
        }
        /// <summary>
        /// Extends each assignment over the following lines until its value is complete, so a
        /// multiline array or string forms one block. An unterminated value runs to the section's
        /// last line. Lines absorbed into a block are not rescanned as separate assignments,
        /// because i moves past them.
        /// </summary>
        private static List<AssignmentBlock> Blocks(Section section)
        {
            var blocks = new List<AssignmentBlock>();
            for (int i = 0; i < section.Lines.Count; i++)
            {
                var match = Assignment.Match(section.Lines[i]);
                if (!match.Success) continue;
                int start = i;
                var state = new ValueState();
                state.Feed(section.Lines[i].Substring(match.Length));
                while (!state.Complete && i + 1 < section.Lines.Count) state.Feed(section.Lines[++i]);
                blocks.Add(new AssignmentBlock { Key = Key(match), Start = start, Count = i - start + 1, Lines = section.Lines.GetRange(start, i - start + 1) });
            }
            return blocks;
        }
        private static void Remove(Section section, string key)
        {
            // Deletes blocks from the bottom up, so earlier Start indexes stay valid after each
            // RemoveRange. Every block with the key is removed, duplicates included.
            foreach (var block in Blocks(section).Where(b => b.Key == key).OrderByDescending(b => b.Start)) section.Lines.RemoveRange(block.Start, block.Count);
        }
        /// <summary>
        /// Splits text into sections at header lines after normalizing CRLF to LF and dropping a
        /// leading BOM. A header-like line is treated as a header only while no value is open, so a
        /// [x] line inside a multiline string stays a plain line.
        /// </summary>
        private static List<Section> Parse(string text)
        {
            var sections = new List<Section>();
            var current = new Section { Name = "" };
            sections.Add(current);
            var state = new ValueState();
            foreach (var line in text.Replace("\r\n", "\n").TrimStart('\uFEFF').Split('\n'))
            {
                var match = Header.Match(line);
                if (state.Complete && match.Success) { current = new Section { Name = match.Groups[1].Value }; sections.Add(current); continue; }
                current.Lines.Add(line);
                state.Feed(line);
            }
            // Trims blank lines from both ends of each section.
            foreach (var section in sections)
            {
                while (section.Lines.Count > 0 && string.IsNullOrWhiteSpace(section.Lines[section.Lines.Count - 1])) section.Lines.RemoveAt(section.Lines.Count - 1);
                while (section.Lines.Count > 0 && string.IsNullOrWhiteSpace(section.Lines[0])) section.Lines.RemoveAt(0);
            }
            return sections;
        }
        private static bool Credential(string key)
        {
            // A key counts as a credential when token, password, secret, api_key, access_key or
            // private_key appears as an underscore-delimited part and the key does not end in
            // _env. A key also counts when it is one of the listed names, compared
            // case-insensitively. For example, github_token matches and token_env does not, while
            // api_key_env matches through the list.
            return Regex.IsMatch(key, @"(?i)(^|_)(token|password|secret|api_key|access_key|private_key)(_|$)") && !key.EndsWith("_env", StringComparison.OrdinalIgnoreCase) ||
                new[] { "authorization", "http_headers", "env_http_headers", "env_key", "api_key_env", "api_key_env_var", "bearer_token_env_var" }.Contains(key.ToLowerInvariant());
        }
        private static bool DesktopSection(string name)
        {
            // Compares the canonical name, so quoted and bare spellings of the same section are
            // treated alike.
            name = Canonical(name);
            return name.StartsWith("mcp_servers.node_repl", StringComparison.Ordinal) || name.StartsWith("marketplaces.", StringComparison.Ordinal) || name == "shell_environment_policy.set";
        }
        /// <summary>
        /// Replaces every existing assignment of the key with a single line appended at the end of
        /// the section.
        /// </summary>
        private static void SetLine(Section section, string key, string line) { Remove(section, key); section.Lines.Add(line); }

        internal static string Merge(string template, string existing, string token, string codexHome, string promptFile = "gpt-6.1-sol.md")
        {
            // Only the two allowed prompt file names are accepted; any other name throws before
            // the text is touched.
            if (promptFile != "gpt-6.1-sol.md" && promptFile != "gptastra.md") throw new InvalidDataException("提示词文件名异常。");
            string instructionsPath = "~/.codex/prompts/" + promptFile;
            string standardHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            // The ~/ form is kept only when codexHome equals the standard folder, ignoring case.
            // Otherwise an absolute path with forward slashes is used; for example, C:\Data\cfg
            // with gptastra.md gives C:/Data/cfg/prompts/gptastra.md.
            if (!string.Equals(codexHome, standardHome, StringComparison.OrdinalIgnoreCase)) instructionsPath = Path.Combine(codexHome, "prompts", promptFile).Replace('\\', '/');
            // Backslashes and double quotes are escaped for a TOML basic string, and null existing
            // text is treated as empty.
            return SetInstructionsReference(existing ?? "", "model_instructions_file = \"" + instructionsPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        }
        /// <summary>
        /// Edits only the root table, before the first real header. The first
        /// model_instructions_file assignment is replaced in place and later duplicates are
        /// deleted. If there is none, the assignment is inserted just before the first header, or
        /// at the end when no header exists.
        /// </summary>
        private static string SetInstructionsReference(string text, string assignment)
        {
            // The BOM is set aside so line offsets start at the real content, and it is restored
            // on return.
            string bom = text.StartsWith("\uFEFF", StringComparison.Ordinal) ? "\uFEFF" : "";
            if (bom.Length > 0) text = text.Substring(1);
            var endingMatch = Regex.Match(text, @"\r\n|\n|\r");
            // Inserted lines reuse the first line ending found in the text, or CRLF when the text
            // has none.
            string ending = endingMatch.Success ? endingMatch.Value : "\r\n";
            // Each match is one line with its ending, or a bare ending for an empty line, so Index
            // and Length map to exact offsets in text. For example, "a\r\n\nb" yields a\r\n, \n
            // and b.
            var lines = Regex.Matches(text, @"[^\r\n]+(?:\r\n|\n|\r|$)|(?:\r\n|\n|\r)");
            var edits = new List<Tuple<int, int, string>>();
            var state = new ValueState();
            // Defaults to the end of the text, so with no header the insertion goes after
            // everything.
            int firstHeaderIndex = text.Length;
            for (int i = 0; i < lines.Count; i++)
            {
                var lineMatch = lines[i];
                var line = lineMatch.Value.TrimEnd('\r', '\n');
                if (state.Complete && Header.IsMatch(line)) { firstHeaderIndex = lineMatch.Index; break; }
                var match = Assignment.Match(line);
                if (state.Complete && match.Success && Key(match) == "model_instructions_file")
                {
                    var valueState = new ValueState();
                    valueState.Feed(line.Substring(match.Length));
                    int last = i;
                    while (!valueState.Complete && last + 1 < lines.Count) valueState.Feed(lines[++last].Value.TrimEnd('\r', '\n'));
                    // An unterminated value throws rather than guessing where it ends.
                    if (!valueState.Complete) throw new InvalidDataException("提示词路径配置格式不完整，请先检查 config.toml。");
                    // Only the first occurrence is rewritten. A later duplicate is removed whole,
                    // including its trailing line ending.
                    if (edits.Count == 0)
                    {
                        string indent = Regex.Match(line, @"^[ \t]*").Value;
                        // Keeps the original indentation and, when the old value fit on one line,
                        // its trailing comment. For example, '  model_instructions_file = "x"  #
                        // note' becomes two spaces, then the new assignment, then '  # note'.
                        var lineComment = Regex.Match(line.Substring(match.Length), "^\\s*(?:\"(?:\\\\.|[^\"\\\\])*\"|'[^']*')(?<comment>[ \\t]+#[^\\r\\n]*)$");
                        // The value's end excludes the final line ending, so that ending is
                        // preserved.
                        int valueEnd = lines[last].Index + lines[last].Value.TrimEnd('\r', '\n').Length;
                        edits.Add(Tuple.Create(lineMatch.Index, valueEnd - lineMatch.Index, indent + assignment + (last == i ? lineComment.Groups["comment"].Value : "")));
                    }
                    else edits.Add(Tuple.Create(lineMatch.Index, lines[last].Index + lines[last].Length - lineMatch.Index, ""));
                    // Jumps past the continuation lines so they are not rescanned as headers or
                    // assignments.
                    i = last;
                    continue;
                }
                state.Feed(line);
            }
            if (edits.Count == 0)
            {
                // Adds a line break first when the insertion point follows text with no line
                // ending. For example, "a = 1" becomes "a = 1\r\n", then the assignment, then
                // another "\r\n". Empty text becomes just the assignment and an ending.
                string insertedEnding = firstHeaderIndex > 0 && text[firstHeaderIndex - 1] != '\r' && text[firstHeaderIndex - 1] != '\n' ? ending : "";
                return bom + text.Insert(firstHeaderIndex, insertedEnding + assignment + ending);
            }
            // Edits are applied from the highest offset down, so the offsets of earlier edits stay
            // valid.
            foreach (var edit in edits.OrderByDescending(e => e.Item1)) text = text.Remove(edit.Item1, edit.Item2).Insert(edit.Item1, edit.Item3);
            return bom + text;
        }

        private static void AddRuntime(List<Section> sections)
        {
            string runtimeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "runtimes", "cua_node");
            if (!Directory.Exists(runtimeRoot)) return;
            // Picks the most recently written bin\node_repl.exe among the runtime version folders.
            string newest = Directory.GetDirectories(runtimeRoot).Select(d => Path.Combine(d, "bin", "node_repl.exe")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            // The path goes in a single-quoted literal string, so its backslashes need no
            // escaping. A missing root or no executable leaves sections unchanged.
            if (newest != null) sections.Add(new Section { Name = "mcp_servers.node_repl", Lines = new List<string> { "command = '" + newest + "'", "args = []", "startup_timeout_sec = 120" } });
        }
        internal static string InstructionsPath(string text, string userHome, string codexHome)
        {
            // Only the root section is searched, and only the first model_instructions_file line
            // in it. A missing key or an unquoted value gives null.
            string line = Parse(text)[0].Lines.FirstOrDefault(l => Regex.IsMatch(l, @"^\s*model_instructions_file\s*=")); if (line == null) return null;
            var match = Regex.Match(line, @"=\s*(['""])(.*?)\1"); if (!match.Success) return null;
            // Takes the text up to the next quote of the same kind, and the only escape undone is
            // a doubled backslash.
            string value = match.Groups[2].Value.Replace("\\\\", "\\");
            // For example, ~/.codex/prompts/gptastra.md with userHome C:\Users\me gives
            // C:\Users\me\.codex\prompts\gptastra.md. Other ~/ paths resolve under userHome,
            // absolute paths are used as given, and relative paths resolve against codexHome.
            if (value.StartsWith("~/.codex/", StringComparison.Ordinal)) return Path.Combine(userHome, ".codex", value.Substring(9).Replace('/', Path.DirectorySeparatorChar));
            if (value.StartsWith("~/", StringComparison.Ordinal)) return Path.Combine(userHome, value.Substring(2).Replace('/', Path.DirectorySeparatorChar));
            return Path.GetFullPath(Path.IsPathRooted(value) ? value.Replace('/', Path.DirectorySeparatorChar) : Path.Combine(codexHome, value.Replace('/', Path.DirectorySeparatorChar)));
        }
    }
}
