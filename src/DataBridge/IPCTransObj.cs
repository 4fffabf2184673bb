/*
 * Message envelope in which sFunc names the action and jsonData carries its payload as JSON text;
 * being Serializable, it is copied by value across remoting.
 */
using System;

namespace DataBridge
{
    /// <summary>
    /// 终端与采集器、服务端之间传递的消息
    /// </summary>
    [Serializable]
    public class IPCTransObj
    {
        public string sFunc { get; set; }
        public string jsonData { get; set; }

        public IPCTransObj(string sFunc, string jsonData)
        {
            this.sFunc = sFunc;
            this.jsonData = jsonData;
        }
    }
}
