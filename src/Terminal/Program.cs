/*
 * Terminal entry point: it registers the collector store and starts request processing, then every
 * 10 seconds checks collector restarts and reports collector status over TCP. The Forms timer
 * ticks on the message-loop thread, and that loop runs with no form until it is told to exit. The
 * store is then unregistered and request processing stopped.
 */
using Scheduler;
using System;
using System.Windows.Forms;
using Terminal.Service;

namespace Terminal
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            SpyStore.Instance.Register();
            RequestProcess.Start();
            //定时检测重启，并向服务端上报采集器状态
            var timer = new Timer { Interval = 10 * 1000 };
            timer.Tick += (s, e) =>
            {
                SpyStore.Instance.CheckRestartInterval();
                TTcpManager.Instance.Send("上报采集器状态", SpyStore.Instance.GetInfos());
            };
            timer.Start();
            Application.Run();
            SpyStore.Instance.Unregister();
            RequestProcess.Stop();
        }
    }
}
