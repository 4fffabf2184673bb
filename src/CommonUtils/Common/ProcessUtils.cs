/*
 * Finds, checks for, kills and starts the processes of a given executable. A process matches when
 * its name equals the executable's file name without extension. A process whose name starts with
 * mono also matches when the first non-option argument in its /proc command line has the same file
 * name, which finds managed programs running under Mono on Linux. Exists and KillProcess each take
 * a new snapshot through Find.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CommonUtils.Common
{
    public static class ProcessUtils
    {
        static Process[] Find(string exePath) => Process.GetProcesses().Where(p => IsProgram(p, exePath)).ToArray();

        /// <summary>
        /// 是否该程序的进程；Mono下托管程序的进程名为mono-sgen，按其命令行中的程序文件识别
        /// </summary>
        static bool IsProgram(Process p, string exePath)
        {
            try
            {
                if (p.ProcessName == Path.GetFileNameWithoutExtension(exePath))
                    return true;
                // Example: the NUL-separated command line "mono-sgen --debug app/Spy.exe Terminal
                // spy" skips "mono-sgen" and "--debug" and gives "Spy.exe", which is compared with
                // the file name of exePath.
                var cmdline = "/proc/" + p.Id + "/cmdline";
                return p.ProcessName.StartsWith("mono") && File.Exists(cmdline)
                    && Path.GetFileName(File.ReadAllText(cmdline).Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-"))) == Path.GetFileName(exePath);
            }
            catch (Exception)
            {
                return false; //进程已退出
            }
        }

        public static bool Exists(string exePath) => Find(exePath).Length > 0;

        /// <summary>
        /// 结束该程序的所有进程，waitExit为true时等待其退出
        /// </summary>
        public static void KillProcess(string exePath, bool waitExit)
        {
            foreach (var p in Find(exePath))
            {
                p.Kill();
                // Without waitExit the method can return while the killed processes are still
                // ending.
                if (waitExit)
                    p.WaitForExit();
            }
        }

        public static void RunProcess(string exePath, string args) => Process.Start(exePath, args);
    }
}
