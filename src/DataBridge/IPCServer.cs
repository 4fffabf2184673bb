using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace DataBridge
{
    /// <summary>
    /// IPC服务端，采集器以 ipc://通道名/key 访问发布的对象
    /// </summary>
    public class IPCServer
    {
        readonly string channelName;
        readonly Dictionary<string, MarshalByRefObject> objs = new Dictionary<string, MarshalByRefObject>();

        public IPCServer(string channelName)
        {
            this.channelName = channelName;
        }

        public ICollection<string> ObjsName => objs.Keys;

        public void Register()
        {
            ChannelServices.RegisterChannel(new IpcChannel(channelName), false);
            Console.WriteLine("IPC通道{0}已注册", channelName);
        }

        public void RegisterObject<T>(string key) where T : MarshalByRefObject, new()
        {
            var obj = new T();
            RemotingServices.Marshal(obj, key);
            objs[key] = obj;
        }

        /// <summary>
        /// An unknown key throws KeyNotFoundException, and a T that does not match the stored
        /// object throws InvalidCastException.
        /// </summary>
        public T GetObject<T>(string key) where T : MarshalByRefObject => (T)objs[key];
    }
}
