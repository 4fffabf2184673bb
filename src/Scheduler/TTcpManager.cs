/*
 * Keeps one TCP connection to the dispatch server and sends one IPCTransObj as JSON per line. Send
 * connects on demand with ServerHost and ServerPort from config; on any error it drops the client
 * so that the next Send reconnects. Each connection gets its own background reader thread, which
 * raises TaskDataArrived for 下发任务 messages. When its stream ends, the reader clears the client,
 * unless a newer connection has already replaced it.
 */
using CommonUtils.Common;
using CommonUtils.Managers;
using DataBridge;
using DataBridge.Model.TaskModel;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Scheduler
{
    /// <summary>
    /// 与调度服务端的TCP连接，一行一条消息(IPCTransObj的JSON)
    /// </summary>
    public class TTcpManager
    {
        static TTcpManager instance;
        public static TTcpManager Instance
        {
            get
            {
                if (instance == null) instance = new TTcpManager();
                return instance;
            }
        }

        /// <summary>
        /// 服务端下发任务
        /// </summary>
        public event Action<string, MQParam> TaskDataArrived;

        TcpClient client;
        StreamWriter writer;

        /// <summary>
        /// 发送给服务端，data为JSON字符串或对象，连接断开时重新连接
        /// </summary>
        public void Send(string sFunc, object data)
        {
            try
            {
                lock (this)
                {
                    if (client == null)
                        Connect();
                    // A string payload is sent as it is and any other object is serialised first:
                    // Send("x", "{}") gives jsonData {}, while Send("x", new { a = 1 }) gives
                    // {"a":1}.
                    writer.WriteLine(JsonUtils.ToJSON(new IPCTransObj(sFunc, data as string ?? JsonUtils.ToJSON(data))));
                }
            }
            catch (Exception ex)
            {
                // The message that failed is dropped, not retried.
                client = null;
                Console.WriteLine("TTcpManager{0}", ex.ToString());
            }
        }

        void Connect()
        {
            client = new TcpClient(ConfigManager.Read("ServerHost"), int.Parse(ConfigManager.Read("ServerPort")));
            // UTF8Encoding(false) writes no byte-order mark at the start of the stream, and
            // AutoFlush puts each line on the wire at once.
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            // The thread captures this connection rather than the field, so Receive can later tell
            // whether it is still the current connection.
            var c = client;
            new Thread(() => Receive(c)) { IsBackground = true }.Start();
        }

        void Receive(TcpClient c)
        {
            try
            {
                var reader = new StreamReader(c.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var msg = JsonUtils.FromJSON<IPCTransObj>(line);
                    // Every other message kind is read and ignored.
                    if (msg.sFunc == "下发任务")
                    {
                        var task = JsonUtils.FromJSON<TaskMessage>(msg.jsonData);
                        // Handlers run on this reader thread, not on the UI thread. Example:
                        // jsonData {"cType":"spy","taskData":{"id":1}} raises the event with "spy"
                        // and a map holding id 1.
                        TaskDataArrived?.Invoke(task.cType, task.taskData);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("TTcpManager{0}", ex.ToString());
            }
            // The comparison keeps a stale reader from clearing a newer connection.
            lock (this)
                if (client == c)
                    client = null;
        }

        class TaskMessage
        {
            public string cType { get; set; }
            public MQParam taskData { get; set; }
        }
    }
}
