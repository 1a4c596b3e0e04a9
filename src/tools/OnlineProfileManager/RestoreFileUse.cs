/*
 * Detects files locked by other programs and asks those programs to close. Run executes an action
 * and rewraps a sharing or lock violation as RestoreFileBusyException, filling Holders via the
 * Windows Restart Manager. Release takes that exception, sends each listed holder a close request
 * and waits a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace OnlineProfileManager
{
    internal sealed class RestoreFileBusyException : IOException
    {
        internal readonly string File;
        /// <summary>
        /// Each holder is a process ID, the process start time as a FILETIME value, and the
        /// application name; the start time lets Release recognise a reused ID.
        /// </summary>
        internal readonly List<Tuple<int, long, string>> Holders;
        internal RestoreFileBusyException(string file, List<Tuple<int, long, string>> holders, int hresult)
            : base("文件正被其它程序占用：" + file + "\r\n" + (holders.Count > 0 ? "占用程序：" + string.Join("、", holders.Select(h => h.Item3 + "（PID " + h.Item1 + "）")) : "未能识别占用程序，请关闭可能打开此文件的编辑器或 Codex。"))
        { File = file; Holders = holders; HResult = hresult; }
    }
    internal static class RestoreFileUse
    {
        [StructLayout(LayoutKind.Sequential)] struct RmUniqueProcess { public int ProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME StartTime; }
        /// <summary>
        /// Sequential Unicode layout with fixed-length inline strings, so an array of these
        /// marshals with the native record layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
            public int ApplicationType; public uint AppStatus; public uint SessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
        }
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmStartSession(out uint session, int flags, StringBuilder key);
        [DllImport("rstrtmgr.dll")] static extern int RmEndSession(uint session);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, RmUniqueProcess[] processes, uint services, string[] serviceNames);
        [DllImport("rstrtmgr.dll")] static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[] processes, ref uint reasons);

        internal static void Run(string path, Action action)
        {
            // The low 16 bits of HResult hold the Win32 code, and 32 and 33 are the sharing and
            // lock violations. An already-wrapped exception passes through unchanged, so nested
            // Run calls do not wrap it twice.
            try { action(); }
            catch (IOException ex) when (!(ex is RestoreFileBusyException) && ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)) { throw new RestoreFileBusyException(path, Holders(path), ex.HResult); }
        }

        static List<Tuple<int, long, string>> Holders(string path)
        {
            var holders = new List<Tuple<int, long, string>>();
            try
            {
                if (RmStartSession(out uint session, 0, new StringBuilder(33)) != 0) return holders;
                try
                {
                    uint count = 0, reasons = 0;
                    if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0) return holders;
                    // The first call has no buffer and only sizes the list. It must return 234,
                    // the more-data result, with a nonzero count; zero holders or any other code
                    // stop here with an empty list.
                    if (RmGetList(session, out uint needed, ref count, null, ref reasons) != 234 || needed == 0) return holders;
                    var processes = new RmProcessInfo[needed]; count = needed;
                    // If processes appear between the two calls, this returns non-zero and the
                    // list stays empty.
                    if (RmGetList(session, out needed, ref count, processes, ref reasons) != 0) return holders;
                    // The FILETIME halves are cast to uint before combining, so a low half with
                    // its top bit set is not sign-extended over the high half.
                    for (int i = 0; i < count; i++) holders.Add(Tuple.Create(processes[i].Process.ProcessId, ((long)(uint)processes[i].Process.StartTime.dwHighDateTime << 32) | (uint)processes[i].Process.StartTime.dwLowDateTime, processes[i].AppName));
                }
                finally { RmEndSession(session); }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return holders;
        }

        // 只请求占用程序正常关闭窗口并等候，不强制结束进程。
        internal static void Release(RestoreFileBusyException error)
        {
            var closing = new List<Process>();
            foreach (var holder in error.Holders)
            {
                Process process = null;
                try
                {
                    process = Process.GetProcessById(holder.Item1);
                    // Only a process whose start time still matches and which accepted the close
                    // request is kept and waited on. All others are disposed in finally, because
                    // process is set to null only for the kept ones.
                    if (process.StartTime.ToFileTime() == holder.Item2 && process.CloseMainWindow()) { closing.Add(process); process = null; }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                finally { process?.Dispose(); }
            }
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // One 10-second deadline is shared by all processes. If the first takes 7 s, the rest
            // get at most 3 s between them, and after that they get zero-length waits.
            foreach (var process in closing) using (process) process.WaitForExit((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
        }
    }
}
