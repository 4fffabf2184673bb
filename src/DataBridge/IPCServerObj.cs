/*
 * A two-way mailbox between the terminal and one collector, reached through remoting. Messages for
 * the collector wait in a locked queue until the collector polls TakeFromServer, which returns and
 * clears them all in one step. Messages from the collector are raised at once through a static
 * event tagged with spyKey, so one handler serves every published object.
 */
using System;
using System.Collections.Generic;

namespace DataBridge
{
    /// <summary>
    /// 终端为每个采集器发布的IPC对象
    /// </summary>
    public class IPCServerObj : MarshalByRefObject
    {
        /// <summary>
        /// 收到采集器的消息，参数为消息和采集器的key
        /// </summary>
        public static event Action<IPCTransObj, string> OnRecived;

        public string spyKey;

        readonly Queue<IPCTransObj> toClient = new Queue<IPCTransObj>();

        /// <summary>
        /// 终端发给采集器
        /// </summary>
        public void SendToClient(IPCTransObj obj)
        {
            lock (toClient)
                toClient.Enqueue(obj);
        }

        /// <summary>
        /// 采集器取走终端发给它的消息
        /// </summary>
        public List<IPCTransObj> TakeFromServer()
        {
            lock (toClient)
            {
                var list = new List<IPCTransObj>(toClient);
                toClient.Clear();
                return list;
            }
        }

        /// <summary>
        /// 采集器发给终端
        /// </summary>
        public void SendToServer(IPCTransObj obj) => OnRecived?.Invoke(obj, spyKey);

        /// <summary>
        /// A null lease gives the published object an unlimited remoting lifetime, so an idle
        /// collector does not lose its object.
        /// </summary>
        public override object InitializeLifetimeService() => null;
    }
}
