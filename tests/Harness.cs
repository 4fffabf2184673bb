/*
 * Shared test fixture that plays the dispatch server over TCP and HTTP and starts the terminal
 * inside the test process as Program does, once, from the static constructor. Everything the
 * terminal sends is recorded, TCP lines in Lines and HTTP requests in Requests. Tests read them
 * through Mark, Line and Request, which poll with Until. The collector configured for the terminal
 * is a shell script that only writes its arguments to a file, and Collector hands tests a remoting
 * proxy so they can speak as that collector.
 */
using CommonUtils.Common;
using CommonUtils.Managers;
using DataBridge;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Terminal.Models;
using Terminal.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// 测试扮演服务端(TCP、HTTP)，按Program的方式启动终端；采集器程序spy.sh记下它的启动参数
    /// </summary>
    public static class Harness
    {
        /// <summary>
        /// Every message from the terminal over TCP, in arrival order; read and write it only under
        /// lock (Lines).
        /// </summary>
        public static readonly List<IPCTransObj> Lines = new List<IPCTransObj>();
        public static readonly List<string[]> Requests = new List<string[]>(); //url, contentType, body
        /// <summary>
        /// Body returned for every GET; a test sets it just before the terminal fetches a task and
        /// resets it afterwards.
        /// </summary>
        public static string NextTask = "{\"data\":null}";
        public static readonly string SpyPath = Path.Combine(MachineUtils.CurrentFolder, "spy.sh");
        /// <summary>
        /// Writer to the most recently accepted terminal connection; it stays null until the
        /// terminal first connects, and Dispatch waits for that.
        /// </summary>
        static StreamWriter toTerminal;

        static Harness()
        {
            // The script writes its arguments to its own path plus .args, for example "Terminal
            // spy".
            File.WriteAllText(SpyPath, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            // The terminal can only launch the script once it is executable; using chmod means the
            // fixture expects a Unix-like host.
            Process.Start("chmod", "+x " + SpyPath).WaitForExit();
            // The only configured collector, with key spy and a 30 second task timeout. It is
            // written before SpyStore.Instance is first touched at the end of this constructor.
            var spy = new SpyPorgramInfo { SpyKey = "spy", SpyName = "测试采集器", StartSpyPath = SpyPath, TaskTimeoutSec = 30 };
            File.WriteAllText(Path.Combine(MachineUtils.CurrentFolder, ConfigManager.Read("SpyProgramInfoPath")), JsonUtils.ToJSON(new[] { spy }));

            // Listens on loopback at ServerPort, the same config key TTcpManager connects to.
            var tcp = new TcpListener(IPAddress.Loopback, int.Parse(ConfigManager.Read("ServerPort")));
            tcp.Start();
            Background(() =>
            {
                while (true)
                {
                    var stream = tcp.AcceptTcpClient().GetStream();
                    // Each new connection replaces toTerminal, so Dispatch always writes to the
                    // latest one.
                    toTerminal = new StreamWriter(stream) { AutoFlush = true };
                    var reader = new StreamReader(stream);
                    // One reader thread per connection records each parsed line until the terminal
                    // closes the connection.
                    Background(() =>
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            lock (Lines) Lines.Add(JsonUtils.FromJSON<IPCTransObj>(line));
                    });
                }
            });
            var http = new HttpListener();
            // Listens on the scheme, host and port of the first interface URL; requests for other
            // interfaces reach this listener only if their URLs share that part.
            http.Prefixes.Add(new Uri(InterfaceAnalysis.INTFs[0].Url).GetLeftPart(UriPartial.Authority) + "/");
            http.Start();
            Background(() =>
            {
                while (true)
                {
                    var ctx = http.GetContext();
                    // Each entry holds the URL, the content type and the raw body.
                    lock (Requests) Requests.Add(new[] { ctx.Request.Url.ToString(), ctx.Request.ContentType, new StreamReader(ctx.Request.InputStream).ReadToEnd() });
                    // A GET gets NextTask, and every other method gets {}.
                    var answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod == "GET" ? NextTask : "{}");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });

            // Started last, after both listeners are up, so the terminal's first TCP connect and
            // HTTP calls find them; unlike Program, no 10 second timer is started.
            SpyStore.Instance.Register();
            RequestProcess.Start();
        }

        /// <summary>
        /// Background threads do not keep the test process alive.
        /// </summary>
        static void Background(Action body) => new Thread(() => body()) { IsBackground = true }.Start();

        /// <summary>
        /// Polls every 100 ms until done is true or the time runs out, then asserts done once more
        /// so a timeout fails the test.
        /// </summary>
        public static void Until(Func<bool> done, int seconds = 25)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
                Thread.Sleep(100);
            Assert.True(done());
        }

        public static int Mark()
        {
            // Pass this count to Line as from so that messages sent before the current step are
            // ignored.
            lock (Lines) return Lines.Count;
        }

        /// <summary>
        /// 服务端从第from条起收到的该消息
        /// </summary>
        public static IPCTransObj Line(string sFunc, int from = 0)
        {
            // Waits for a match at index from or later, then returns the newest match.
            Until(() => { lock (Lines) return Lines.Skip(from).Any(l => l.sFunc == sFunc); });
            lock (Lines) return Lines.Skip(from).Last(l => l.sFunc == sFunc);
        }

        public static string[] Request(string intfName)
        {
            // Matches on the path only, so a query such as lastRun=spy does not prevent a match,
            // and the newest request wins; First throws for an interface name that is not listed.
            var path = new Uri(InterfaceAnalysis.INTFs.First(a => a.Name == intfName).Url).AbsolutePath;
            Until(() => { lock (Requests) return Requests.Any(r => new Uri(r[0]).AbsolutePath == path); });
            lock (Requests) return Requests.Last(r => new Uri(r[0]).AbsolutePath == path);
        }

        /// <summary>
        /// 服务端下发任务
        /// </summary>
        public static void Dispatch(string cType)
        {
            Until(() => toTerminal != null);
            // Dispatch("spy") sends jsonData {"cType":"spy","taskData":{"id":1}}, which
            // TTcpManager turns into TaskDataArrived("spy", …).
            toTerminal.WriteLine(JsonUtils.ToJSON(new IPCTransObj("下发任务", JsonUtils.ToJSON(new { cType, taskData = new { id = 1 } }))));
        }

        /// <summary>
        /// 以采集器的身份连接终端，必要时先让服务端下发任务
        /// </summary>
        public static IPCServerObj Collector()
        {
            // The dispatch is skipped while spy is already the task type, so tests reuse the
            // running collector.
            if (SpyStore.Instance.TaskType != "spy")
                Dispatch("spy");
            Until(() => SpyStore.Instance.IpcObjs.ContainsKey("spy"));
            // Proxy to the object published under key spy on the Terminal channel; calls on it run
            // the terminal's handlers as if the collector had made them.
            return (IPCServerObj)Activator.GetObject(typeof(IPCServerObj), "ipc://Terminal/spy");
        }
    }
}
