// 替身(stand-in)：代替真实的采集器程序，由终端以 "<exe> Terminal <key>" 启动，经IPC与终端交互。
// 加上 "<sFunc> <jsonFile>" 两个参数时只发送这一条消息后退出。
using CommonUtils.Common;
using DataBridge;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace Collector
{
    static class Program
    {
        static void Main(string[] args)
        {
            var key = args[1];
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            var obj = (IPCServerObj)Activator.GetObject(typeof(IPCServerObj), "ipc://" + args[0] + "/" + key);
            if (args.Length > 3)
            {
                obj.SendToServer(new IPCTransObj(args[2], File.ReadAllText(args[3])));
                Console.WriteLine("已发送{0}", args[2]);
                return;
            }
            while (true)
            {
                obj.SendToServer(new IPCTransObj("采集器报告空闲", "{}"));
                foreach (var msg in obj.TakeFromServer())
                {
                    Console.WriteLine("采集器{0}收到{1} {2}", key, msg.sFunc, msg.jsonData);
                    var task = JsonUtils.FromJSON<Dictionary<string, object>>(msg.jsonData);
                    if (msg.sFunc == "下发任务" && task["taskData"] != null)
                    {
                        obj.SendToServer(new IPCTransObj("上传采集成果", JsonUtils.ToJSON(new { collector = key, task = task["taskData"], time = DateTime.Now })));
                        obj.SendToServer(new IPCTransObj("上报任务完成", JsonUtils.ToJSON(new { cType = task["cType"], task = task["taskData"] })));
                    }
                }
                Thread.Sleep(3000);
            }
        }
    }
}
