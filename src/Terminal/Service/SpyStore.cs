/*
 * Manages the terminal's collector processes. A lazily created singleton loads collector
 * definitions from a JSON file named in config, keeps per-key timestamps in IpcObjs, and starts or
 * kills the executables. Register must run before other use: it creates IpcObjs and the IPC
 * server, and it starts MonitorSpy. Every 10 seconds MonitorSpy restarts the last-run collector
 * when it has no IpcObjs entry or its timeout has passed. TaskDataArrived, raised by TTcpManager,
 * kills the other collectors, sets TaskType and calls SpyStart, which launches the executable and
 * saves its key as the last run. GetInfos turns the timestamps into state codes, and ReportIdel
 * tells the server over TCP that the terminal is idle.
 */
using CommonUtils.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommonUtils.Managers;
using DataBridge;
using DataBridge.Model.TaskModel;
using DataBridge.Models;
using Scheduler;
using Terminal.Model;
using Terminal.Models;
using System.Threading.Tasks;

namespace Terminal.Service
{
    [Serializable]
    public class SpyStore
    {
        static SpyStore instance;
        public static SpyStore Instance
        {
            get
            {
                // Built on first access, so that first access also reads config, loads the
                // definitions file and subscribes to TTcpManager.
                if (instance == null) instance = new SpyStore();
                return instance;
            }
        }

        //采集器的过期时长
        TimeSpan OfflineTS = TimeSpan.FromSeconds(30);
        //采集器的空闲时长
        TimeSpan FreeTS = TimeSpan.FromMinutes(4);

        /// <summary>
        /// Channel name for the IPC server created in Register.
        /// </summary>
        const string channelName = "Terminal";
        private const string SpyInfo_ConfigName = "SpyProgramInfoPath";
        /// <summary>
        /// Config key holding the last launched collector's key; SpyStart writes it, and
        /// MonitorSpy, ReportIdel and RequestProcess read it.
        /// </summary>
        public const string LastRun_ConfigName = "SpyLastRun";
        private const string RestartInterval_ConfigName = "RestartInterval";

        List<SpyPorgramInfo> SpyPorgramInfos;
        IPCServer _IPCServer = null;

        //采集间隔，如果自动完成间隔达到此值，且采集器在非工作的状态下，终端会重启自身
        int RestartInterval;
        /// <summary>
        /// Process start time; CheckRestartInterval compares against it.
        /// </summary>
        DateTime StartTime;

        /// <summary>
        /// 最近一次启动采集器的时间,可知道采集器上一次工作的时间
        /// </summary>
        public ConcurrentDictionary<string,SpyTimes> IpcObjs;
       /// <summary>
       /// 采集的数据 { "cType", cType }, { "taskData",data}
       /// </summary>
        public MQParam TaskData;
       /// <summary>
       /// 当前采集器的编号 0表示滞空
       /// </summary>
        public string TaskType;

        private int isExitSpy = 0;
        private bool isExit = false;
        private SpyStore()
        {
            try
            {
                // An unset value becomes 0, which turns off CheckRestartInterval. A non-numeric
                // value throws, and the catch then leaves the definitions unloaded and
                // TaskDataArrived unsubscribed.
                RestartInterval = int.Parse(ConfigManager.Read(RestartInterval_ConfigName) ?? "0");
                StartTime = DateTime.Now;

                var p = ConfigManager.Read(SpyInfo_ConfigName);
                // Path.Combine resolves a relative config path against the program folder; an
                // absolute config value is used as it is.
                p = Path.Combine(MachineUtils.CurrentFolder, p);
                if (!File.Exists(p))
                    File.Create(p).Close();
                var all = FileUtils.ReadTxTContent(p);

                // An empty file gets one sample definition written in as a template. The in-memory
                // list is then cleared, so no collector is usable until the file is filled in and
                // the store is built again.
                if (string.IsNullOrWhiteSpace(all))
                {
                    SpyPorgramInfos=new List<SpyPorgramInfo>();
                    SpyPorgramInfos.Add(new SpyPorgramInfo()
                    {
                        SpyKey = Guid.NewGuid().ToString(),
                        SpyName = "示例采集器",
                        StartSpyPath = @"C:/1.exe",
                        TaskTimeoutSec = 600//10分钟就过期
                    });
                    File.AppendAllText(p, JsonUtils.ToJSON(SpyPorgramInfos));
                    SpyPorgramInfos.Clear();
                }
                else
                    SpyPorgramInfos = JsonUtils.FromJSON<List<SpyPorgramInfo>>(all);

                // Tasks pushed from the TCP side reach TaskDataArrived, which picks and launches
                // the collector.
                TTcpManager.Instance.TaskDataArrived += TaskDataArrived;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SpyStore{0}", ex.ToString());
            }
        }

        /// <summary>
        /// 检测采集器是否长时间空闲，如果是就重启 不得少于10秒
        /// </summary>
        void MonitorSpy()
        {
            while (!isExit)
            {
                try
                {
                    // The last-run key decides which collector is watched; it is empty before any
                    // launch has been recorded.
                    var lastRun = ConfigManager.Read(LastRun_ConfigName) ?? "";
                    //获取最近一次采集器启动的时间
                    if (IpcObjs.ContainsKey(lastRun))
                    {
                        //确定配置中的超时时长
                        int t = -1;
                        foreach (var it in SpyPorgramInfos)
                            if (it.SpyKey == lastRun)
                                t = it.TaskTimeoutSec;
                        if (t == -1)
                        {
                            continue;
                        }
                        // The timeout runs from the last uploaded result, or from launch if there
                        // is none yet. For example, with TaskTimeoutSec 600, a collector whose
                        // last upload was 11 minutes ago is relaunched.
                        if (IpcObjs[lastRun].lastTaskTime != DateTime.MinValue) //如果存在采集任务完成时间
                        {
                            if (DateTime.Now - IpcObjs[lastRun].lastTaskTime > TimeSpan.FromSeconds(t)) //与当前时间对比
                            {
                                if (lastRun == "basic")
                                {
                                    SpyStart(lastRun);
                                }
                                else
                                {
                                    SpyStart(lastRun);
                                }
                            }
                        }
                        else //当终端首次启动时 没有任何采集成果上传
                        {
                            if (DateTime.Now - IpcObjs[lastRun].runTIme > TimeSpan.FromSeconds(t)) //与终端启动时间对比
                            {
                                if (lastRun == "basic")
                                {
                                    SpyStart(lastRun);
                                }
                                else
                                {
                                    SpyStart(lastRun);
                                }
                            }
                        }
                    }
                    else {
                        // A key with no IpcObjs entry (nothing launched this session, or an empty
                        // key) goes to SpyStart, which only reports idle while TaskType is empty.
                        SpyStart(lastRun);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                // Polling interval between checks.
                Thread.Sleep(10 * 1000);
            }
        }

        #region -----[提供给其他类的方法]-----
        /// <summary>
        /// 初始化IPC通道。
        /// </summary>
        public void Register()
        {
            //创建采集器监控对象 这样终端才能正常操作业务
            IpcObjs = new ConcurrentDictionary<string, SpyTimes>() ;
            _IPCServer = new IPCServer(channelName);
            _IPCServer.Register();
            // MonitorSpy runs on a pool thread until Unregister sets isExit.
            Task.Run(new Action(MonitorSpy));
        }

       public void Unregister()=> isExit = true;

        #endregion

        #region -----[操作采集器]-----

        /// <summary>
        /// 启动采集器。
        /// </summary>
        public void SpyStart(string key)
        {
            try
            {
                //这些采集器输出
                if (string.IsNullOrEmpty(Instance.TaskType))
                {
                    // With no collector type assigned nothing is launched, and the server is told
                    // the terminal is idle.
                    ReportIdel(0);
                    return;
                }
                // Clearing TaskData lets the relaunched collector's first idle report fetch a
                // fresh task.
                Instance.TaskData = null;
                if (string.IsNullOrEmpty(key))
                {
                    // An empty key falls back to the first definition; with an empty list this
                    // index throws and the catch logs it.
                    key = SpyPorgramInfos[0].SpyKey;
                }
                var spyinfo = SpyPorgramInfos.Find(i => i.SpyKey == key);
                if (spyinfo == null)
                {
                    //没有找到这个数据，打印
                    Console.WriteLine("没有找到key值{0}的采集器配置路径", key);
                    return;
                }

                // Each collector key gets its own IPC object, registered once and reused on later
                // launches.
                if (!_IPCServer.ObjsName.Contains(key))
                    _IPCServer.RegisterObject<IPCServerObj>(key);

                var obj = _IPCServer.GetObject<IPCServerObj>(key);
                obj.spyKey = key;
                // A new SpyTimes resets runTIme to now and the other two times to MinValue, which
                // restarts MonitorSpy's timeout for this key.
                if (!IpcObjs.ContainsKey(key))
                    IpcObjs.TryAdd(key, new SpyTimes());
                else
                    IpcObjs[key] = new SpyTimes();

                //启动一个新实例之前关闭其他采集器。
                if (int.Parse(ConfigManager.Read("isExitSpy") ?? "0") == 1)
                {
                    // With isExitSpy set to 1 in config, the kill is retried every 200 ms until
                    // the process is gone; otherwise only one kill and pause is made.
                    while (ProcessUtils.Exists(spyinfo.StartSpyPath))
                    {
                        //确保采集器已彻底退出了，睡眠200ms
                        Console.WriteLine("采集器运行中");
                        ProcessUtils.KillProcess(spyinfo.StartSpyPath, true);
                        Thread.Sleep(200);
                    }
                }
                else
                {
                    if (ProcessUtils.Exists(spyinfo.StartSpyPath))
                    {
                        //确保采集器已彻底退出了，睡眠200ms
                        Console.WriteLine("采集器运行中");
                        ProcessUtils.KillProcess(spyinfo.StartSpyPath, true);
                        Thread.Sleep(200);
                    }

                }

                
                Console.WriteLine("Run" + spyinfo.StartSpyPath);
                // The collector gets "Terminal" and its key as command-line arguments.
                ProcessUtils.RunProcess(spyinfo.StartSpyPath, "Terminal " + key);
                //记录最后一次启动采集器的key值
                ConfigManager.Set(LastRun_ConfigName, key);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SpyStart{0}", ex.ToString());
            }
        }

        /// <summary>
        /// 关闭采集器。
        /// </summary>
        public void SpyClose(string key)
        {
            try
            {
                var spyinfo = SpyPorgramInfos.Find(i => i.SpyKey == key);
                // Unknown or untracked keys are ignored; the entry is removed before the kill.
                if (spyinfo == null||!IpcObjs.ContainsKey(key))
                    return;
                
                IpcObjs.TryRemove(key, out _);
                if (ProcessUtils.Exists(spyinfo.StartSpyPath))
                    ProcessUtils.KillProcess(spyinfo.StartSpyPath, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SpyClose{0}", ex.ToString());
            }
        }

        /// <summary>
        /// 发送IPC数据。为了保证工作的正确性，请确保在包含的机器上已注册了 key 的服务。
        /// 从而不会出现 "PITTP: service not started" 的错误。
        /// </summary>
        public void SendToIPC(string key, string funcName, string jsonData)
        {
            try
            {
                foreach (var itm in _IPCServer.ObjsName)
                {
                    Console.WriteLine("=============_IPCServer.ObjsName{0}============", itm);
                }
                Console.WriteLine("============={0}============", key);
                // A missing key is only logged; GetObject is still called, and any exception it
                // raises is caught below.
                if (!_IPCServer.ObjsName.Contains(key))
                    Console.WriteLine("SpyStore-SendToIPC出错 : key(" + key + ")未找到");
                var obj = _IPCServer.GetObject<IPCServerObj>(key);
                obj.SendToClient(new IPCTransObj(funcName, jsonData));
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendToIPC{0}", ex.ToString());
            }
        }

        /// <summary>
        /// cType is matched against SpyKey. Every other configured collector is killed, and the
        /// matching one is killed too if it is running. TaskType is set before SpyStart so that
        /// SpyStart's empty-type check passes.
        /// </summary>
        public void TaskDataArrived(string cType, MQParam taskData)
        {
            try
            {
                SpyPorgramInfo target = null; //当前采集端启动的采集器
                foreach (var it in SpyPorgramInfos)
                {
                    Console.WriteLine($"配置中保存的终端{it.SpyKey}");
                    if (it.SpyKey != cType)
                    {
                        //关闭其他采集器
                        if (ProcessUtils.Exists(it.StartSpyPath))
                            ProcessUtils.KillProcess(it.StartSpyPath, true);
                    }
                    else
                        target = it;
                }
                // Nothing is launched when this terminal has no definition for the requested type.
                if (target == null)
                {
                    Console.WriteLine($"该终端未找到需要启动的采集器id{cType}的配置路径，请配置后重试！");
                    return;
                }

                //启动对应的采集器
                if (ProcessUtils.Exists(target.StartSpyPath))
                    ProcessUtils.KillProcess(target.StartSpyPath, true);

                TaskType = cType;
                SpyStart(cType);
            }
            catch (Exception ex)
            {
                Console.WriteLine("TaskDataArrived{0}", ex.ToString());
            }
        }
        #endregion

        #region -----[采集器信息检测]-----

        /// <summary>
        /// 获取当前运行的所有采集器信息。
        /// </summary>
        /// <returns></returns>
        public List<CollectorInfo> GetInfos()
        {
            var retList = new List<CollectorInfo>();
            try
            {
                //刷新采集器列表的使用状态信息。
                for (var i = 0; i < SpyPorgramInfos.Count; i++)
                {
                    var spy = SpyPorgramInfos[i];
                    //最后使用时间信息
                    //判断采集器是否接入心跳链接
                    var item = new CollectorInfo();
                    // A collector not in IpcObjs has not been launched this session, so it is
                    // reported offline.
                    if (IpcObjs.ContainsKey(spy.SpyKey))
                    {
                        item.beforeTime = IpcObjs[spy.SpyKey].lastTaskTime.ToString("yyyy-MM-dd HH:mm:ss");

                        // States: a call within 30 s plus an upload within 4 min is 3 (working); a
                        // recent call without a recent upload is 1 (idle); anything else is 2
                        // (offline). For example, a call 10 s ago and an upload 6 min ago give 1.
                        if (DateTime.Now - IpcObjs[spy.SpyKey].lastCallTime < OfflineTS)
                            if (DateTime.Now - IpcObjs[spy.SpyKey].lastTaskTime < FreeTS)
                                item.state = 3; //正在工作
                            else
                                item.state = 1; //空闲
                        else
                            item.state = 2; //掉线
                    }
                    else
                    {
                        item.beforeTime = DateTime.Now.ToShortDateString(); //上一次工作时间
                        item.state = 2; //终端程序重启后 所有采集器必然为掉线状态 当收到采集器请求则切换为空闲
                    }

                    item.type = spy.SpyName;
                    // The key is the local IP joined to SpyKey with a dot, so it is unique across
                    // terminals.
                    item.key = MachineUtils.LocalIP() + "." + spy.SpyKey;
                    item.virtualId = MachineUtils.LocalIP(); //虚拟设备编号 保存为本机IP
                    retList.Add(item);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetInfos{0}", ex.ToString());
            }

            return retList;
        }
        #endregion

        /// <summary>
        /// 检测重启时间是否达到值，达到后关闭所有采集器并重启自身。
        /// </summary>
        public void CheckRestartInterval()
        {
            try
            {
                // Zero or negative turns this off. For example, a value of 86400 reboots once the
                // process has run for over a day.
                if (RestartInterval <= 0) return;
                if (DateTime.Now - StartTime > TimeSpan.FromSeconds(RestartInterval))
                {
                    // The keys are copied first because SpyClose removes each one from IpcObjs
                    // during the loop.
                    var ks = IpcObjs.Keys.ToList();
                    foreach (var k in ks)
                        SpyClose(k);
                    MachineUtils.RebootSelf();

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("CheckRestartInterval{0}", ex.ToString());
            }
        }

        /// <summary>
        /// 终端报告空闲给服务端
        /// </summary>
        public void  ReportIdel(int i)
        {
            try
            {
                // nobusy counts idle reports since the process started; past 300, a new instance
                // of this executable is started and this one asked to exit.
                if (nobusy>300)
                {
                    Process.Start(Assembly.GetExecutingAssembly().Location);
                    Application.Exit();
                }
                var id = ConfigManager.Read(LastRun_ConfigName) ?? "";
                // The server is sent the last-run collector key along with the idle report.
                var data = new Dictionary<string, object> { { "recentCollected",id } };
                TTcpManager.Instance.Send("终端报告空闲", data);
                Console.WriteLine("终端报告空闲，入口为{0}",i.ToString());
                // Each report blocks the caller for one second before the counter goes up.
                Thread.Sleep(1000);
                nobusy++;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReportIdel{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Static, so the count is shared by all callers for the life of the process.
        /// </summary>
        static int nobusy = 0;
    }
}
