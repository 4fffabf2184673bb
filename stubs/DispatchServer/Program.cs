// 替身(stand-in)：代替真实的调度服务端，供终端在本机运行。
// 用法: DispatchServer <tcpPort> <httpPort> <collectorKey> <tasksFile>
// TCP: 打印终端的每条消息，对每条"终端报告空闲"回复为collectorKey下发任务。
// HTTP: GET按次序交出tasksFile(JSON数组)中的一条任务，没有了则为{"data":null}；POST打印收到的内容并回复。
using CommonUtils.Common;
using DataBridge;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DispatchServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var tasks = new Queue<object>(JsonUtils.FromJSON<List<object>>(File.ReadAllText(args[3])));
            var tcp = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            tcp.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var c = tcp.AcceptTcpClient();
                    new Thread(() => Serve(c, args[2])) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();

            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            http.Start();
            while (true)
            {
                var ctx = http.GetContext();
                var req = ctx.Request;
                Console.WriteLine("HTTP {0} {1}", req.HttpMethod, req.Url);
                long size = 0;
                string answer;
                if (req.HttpMethod == "GET")
                    answer = JsonUtils.ToJSON(new { data = tasks.Count > 0 ? tasks.Dequeue() : null });
                else if (req.ContentType.StartsWith("multipart/form-data"))
                {
                    var content = new StreamContent(req.InputStream);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(req.ContentType);
                    foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
                    {
                        var bytes = part.ReadAsByteArrayAsync().Result;
                        var disposition = part.Headers.ContentDisposition;
                        size += bytes.Length;
                        if (disposition.FileName == null)
                            Console.WriteLine("  {0} = {1}", disposition.Name, Encoding.UTF8.GetString(bytes));
                        else
                            Console.WriteLine("  {0}: 文件{1}，{2}字节", disposition.Name, disposition.FileName, bytes.Length);
                    }
                    answer = JsonUtils.ToJSON(new { received = size });
                }
                else
                {
                    var body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    Console.WriteLine("  {0}", body);
                    answer = JsonUtils.ToJSON(new { received = Encoding.UTF8.GetByteCount(body) });
                }
                var outBytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(outBytes, 0, outBytes.Length);
                ctx.Response.Close();
            }
        }

        static void Serve(TcpClient c, string collectorKey)
        {
            var reader = new StreamReader(c.GetStream(), Encoding.UTF8);
            var writer = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Console.WriteLine("TCP {0}", line);
                if (JsonUtils.FromJSON<IPCTransObj>(line).sFunc == "终端报告空闲")
                    writer.WriteLine(JsonUtils.ToJSON(new IPCTransObj("下发任务", JsonUtils.ToJSON(new { cType = collectorKey, taskData = (object)null }))));
            }
        }
    }
}
