/*
 * Exercises how the terminal handles each kind of collector message. The tests speak as the
 * collector through the proxy from Harness.Collector and check what reaches the fake server over
 * TCP and HTTP. Because all tests share the single terminal started by Harness, each one resets
 * the state it depends on and uses Mark to look only at messages sent after its own start.
 */
using CommonUtils.Common;
using DataBridge;
using DataBridge.Model.TaskModel;
using DataBridge.TaskFailed;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Terminal.Service;
using Xunit;

namespace Tests
{
    public class RequestProcessTests
    {
        [Fact]
        public void IdleCollector_GetsQueuedTaskForLastRun()
        {
            var collector = Harness.Collector();
            // Drains anything queued earlier so that Single below sees only this test's reply.
            collector.TakeFromServer();
            // With no current task, the idle report is expected to fetch one from the server.
            SpyStore.Instance.TaskData = null;
            Harness.NextTask = "{\"data\":{\"taskId\":7}}";
            collector.SendToServer(new IPCTransObj("采集器报告空闲", "{}"));
            // NextTask is reset as soon as SendToServer returns, so the test relies on the
            // terminal fetching and queuing the task inside that remoting call; TakeFromServer is
            // then read without waiting.
            Harness.NextTask = "{\"data\":null}";
            var task = collector.TakeFromServer().Single();
            Assert.Equal("下发任务", task.sFunc);
            // The server's data object comes back wrapped, with the collector key as cType.
            Assert.Equal("{\"cType\":\"spy\",\"taskData\":{\"taskId\":7}}", task.jsonData);
            // The fetch URL is expected to carry the last-run collector as its lastRun value.
            Assert.EndsWith("lastRun=spy", Harness.Request("获取单条队列任务")[0]);
        }

        [Theory]
        [InlineData("任务失败", false)]
        [InlineData("任务作废", true)]
        [InlineData("上报任务完成", true)]
        public void TaskEnd_ResetsTask_ForwardsCancelAndDone(string sFunc, bool forwarded)
        {
            var collector = Harness.Collector();
            // A current task is set so that the test can see it cleared.
            SpyStore.Instance.TaskData = new MQParam();
            var mark = Harness.Mark();
            collector.SendToServer(new IPCTransObj(sFunc, "{\"taskId\":7}"));
            // For all three messages, the task must already be cleared when the call returns.
            Assert.Null(SpyStore.Instance.TaskData);
            // The heartbeat acts as a fence: it is sent after the end message over the same
            // connection, so once it arrives, a forwarded end message would have arrived before
            // it. The expected outcome is that 任务失败 is not forwarded, while 任务作废 and 上报任务完成 are.
            collector.SendToServer(new IPCTransObj("采集器心跳", "{}"));
            Harness.Line("采集器心跳", mark);
            lock (Harness.Lines)
                Assert.Equal(forwarded, Harness.Lines.Skip(mark).Any(l => l.sFunc == sFunc));
        }

        [Fact]
        public void BasicData_SentOverTcpAndPosted()
        {
            var collector = Harness.Collector();
            var mark = Harness.Mark();
            // The same payload must reach the server twice, as a TCP line and as the body of an
            // HTTP request to the interface of the same name.
            var data = "[{\"name\":\"张三\"}]";
            collector.SendToServer(new IPCTransObj("上传患者基础数据", data));
            Assert.Equal(data, Harness.Line("上传患者基础数据", mark).jsonData);
            Assert.Equal(data, Harness.Request("上传患者基础数据")[2]);
        }

        [Fact]
        public void Result_WrittenToFileAndPosted()
        {
            var collector = Harness.Collector();
            // A new Guid makes the content unique, so a file left from an earlier run cannot pass.
            var result = "{\"id\":\"" + Guid.NewGuid() + "\"}";
            collector.SendToServer(new IPCTransObj("上传采集成果", result));
            // The text must be written unchanged to 上传采集成果.txt in the startup folder.
            Assert.Equal(result, File.ReadAllText(Path.Combine(Application.StartupPath, "上传采集成果.txt")));
            Assert.Equal(result, Harness.Request("上传采集成果")[2]);
        }

        [Fact]
        public void FailedInfo_PostedAsMultipartWithFile()
        {
            var collector = Harness.Collector();
            // The folder is given without its trailing '/', and the terminal must find err.log
            // inside it.
            var folder = MachineUtils.CurrentFolder.TrimEnd('/');
            File.WriteAllText(Path.Combine(folder, "err.log"), "错误日志内容");
            var info = new TaskFailedInfo { taskId = 5, level = "error", description = "页面打不开", exceptionInfo = "TimeoutException", filename = "err.log", fileFolder = folder };
            collector.SendToServer(new IPCTransObj("上传任务失败作废的错误信息", JsonUtils.ToJSON(info)));
            var request = Harness.Request("上传任务失败作废的错误信息");
            // The request must be multipart, and its raw body must hold the description, the
            // exception text, the file name and the file's contents.
            Assert.StartsWith("multipart/form-data", request[1]);
            foreach (var part in new[] { "页面打不开", "TimeoutException", "err.log", "错误日志内容" })
                Assert.Contains(part, request[2]);
        }

        [Fact]
        public void OtherMessage_ForwardedToServer()
        {
            var collector = Harness.Collector();
            var mark = Harness.Mark();
            collector.SendToServer(new IPCTransObj("采集器心跳", "{\"cpu\":12}"));
            // A message with no special handling must reach the server unchanged.
            Assert.Equal("{\"cpu\":12}", Harness.Line("采集器心跳", mark).jsonData);
        }
    }
}
