/*
 * Facts about the host and the running program: its base folder, this host's first IPv4 address,
 * and a restart that launches a new copy of the entry executable and then ends the WinForms
 * message loops. LocalIP throws from LINQ First when the host has no IPv4 address.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace CommonUtils.Common
{
    public static class MachineUtils
    {
        /// <summary>
        /// 程序所在目录
        /// </summary>
        public static string CurrentFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 本机IPv4地址
        /// </summary>
        public static string LocalIP() => Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();

        /// <summary>
        /// 重启自身
        /// </summary>
        public static void RebootSelf()
        {
            // The new copy is started before Exit, so for a short time both processes run.
            Process.Start(Assembly.GetEntryAssembly().Location);
            Application.Exit();
        }
    }
}
