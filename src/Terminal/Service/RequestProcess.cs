/*
 * Handles messages that collector processes send over IPC, choosing the branch by the
 * function-name string in sFunc. Start subscribes ProcessIPCRequest to IPCServerObj.OnRecived.
 * Each message arrives with the sender's key, which indexes SpyStore.Instance.IpcObjs. An idle
 * report with no outstanding task fetches one queued task over HTTP, stores it in
 * SpyStore.Instance.TaskData and sends it back through SpyStore.SendToIPC. Failure, void and
 * completion messages clear TaskData, so the next idle report fetches again. Uploads are forwarded
 * over TCP and/or posted to endpoints looked up by name in InterfaceAnalysis.INTFs, and unmatched
 * messages are parsed as a dictionary and relayed over TCP.
 */
using CommonUtils.Common;
using CommonUtils.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Collections.Specialized;
using DataBridge;
using DataBridge.Models;
using DataBridge.Model.TaskModel;
using Scheduler;
using Terminal.Model;
using System.Linq;
using DataBridge.TaskFailed;

namespace Terminal.Service
{
    public class RequestProcess
    {
        /// <summary>
        /// 析构函数终止处理请求的线程。
        /// </summary>
        ~RequestProcess()
        {
            Stop();
        }

        //是否退出监视工作。
        static bool isExit = false;

        /// <summary>
        /// 终止线程。
        /// </summary>
        public static void Stop() => isExit = true;

        #region -----[主要方法]-----

        /// <summary>
        /// 订阅IPC消息用于处理请求信息。
        /// </summary>
        public static void Start()
        {
            // The handler is added with +=, so calling Start twice registers it twice and each
            // message is processed twice.
            IPCServerObj.OnRecived += ProcessIPCRequest;
        }

        /// <summary>
        /// 处理IPC请求。
        /// </summary>
        /// <param name="ipcData"></param>
        static void ProcessIPCRequest(IPCTransObj ipcData, string key)
        {
            // Any exception, including an unknown key in IpcObjs or a missing interface entry, is
            // logged here and the message is dropped.
            try
            {
                Console.WriteLine("接到IPC信息 : " + ipcData.sFunc);

                Dictionary<string, object> retData = null;
                if (ipcData.sFunc == "采集器报告空闲")
                {
                    SpyStore.Instance.IpcObjs[key].lastCallTime = DateTime.Now;
                    // A task is fetched only when none is outstanding; otherwise the idle message
                    // matches nothing below and is relayed over TCP by the final else.
                    if (SpyStore.Instance.TaskData == null)
                    {
                        // The key of the last launched collector fills the {0} placeholder of the
                        // queue-task URL, or an empty string if config has none.
                        var id = ConfigManager.Read(SpyStore.LastRun_ConfigName)??"";
                        //获取任务
                        var intf = InterfaceAnalysis.INTFs.Where(a => a.Name == "获取单条队列任务").FirstOrDefault();
                            // taskResp?.data turns a null parsed response into a null task instead
                            // of throwing.
                            var taskResp = JsonUtils.FromJSON<TaskDataResponse>(NetUtils.GetHttpResponse(string.Format(intf.Url, id)));
                            var taskData = taskResp?.data;
                            retData = new Dictionary<string, object>()
                            {
                                { "cType", SpyStore.Instance.TaskType },
                                { "taskData", taskData }
                            };

                        // When the queue is empty this stores null, so the next idle report tries
                        // again.
                        SpyStore.Instance.TaskData = retData["taskData"] as MQParam;
                        // The reply is addressed by TaskType rather than by the sender's key, so
                        // it goes to the IPC object registered under the current collector type.
                        SpyStore.Instance.SendToIPC(SpyStore.Instance.TaskType, "下发任务", JsonUtils.ToJSON(retData));
                        Console.WriteLine("下发任务{0}", JsonUtils.ToJSON(retData));
                        // Only a real task counts as activity; an empty queue leaves lastTaskTime
                        // unchanged, so MonitorSpy's timeout keeps running.
                        if (taskData!=null)
                            SpyStore.Instance.IpcObjs[key].lastTaskTime = DateTime.Now;
                        Console.WriteLine(string.Format("========任务时间{0}=======", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                        return;
                    }
                }
                
                #region MyRegion

                // Failure clears the task and returns without relaying anything over TCP.
                if (ipcData.sFunc == "任务失败")
                {
                    //等于是采集器回应,任务失败,重置任务数据,但不删除数据库中的任务,由数据库监控发起试运行
                    SpyStore.Instance.TaskData = null;
                    return;
                }
                else if (ipcData.sFunc == "任务作废")
                {
                    //采集器回应,任务作废,重置任务数据
                    SpyStore.Instance.TaskData = null;
                }

                // Void and completion clear TaskData but do not return, so both continue down and
                // are relayed over TCP by the final else.
                if (ipcData.sFunc == "上报任务完成")
                {
                    SpyStore.Instance.TaskData = null;
                }
                if (ipcData.sFunc == "上传患者基础数据")
                {
                    // The records are parsed only to count them for the log; the raw JSON is what
                    // gets forwarded and posted.
                    var basicDataList = JsonUtils.FromJSON<List<BasicData>>(ipcData.jsonData);
                    //发送给tcplistener
                    TTcpManager.Instance.Send(ipcData.sFunc, ipcData.jsonData);
                    Console.WriteLine(string.Format("捕获到{0}条基础数据上发.", basicDataList.Count));
                    SpyStore.Instance.IpcObjs[key].lastTaskTime = DateTime.Now;

                    //发起web调用
                    var intf = InterfaceAnalysis.INTFs.Where(a => a.Name == "上传患者基础数据").FirstOrDefault();
                    NetUtils.HttpRequest(intf.Url, ipcData.jsonData);
                    return;
                }
                else if (ipcData.sFunc == "上传采集成果")
                {
                    SpyStore.Instance.IpcObjs[key].lastTaskTime = DateTime.Now;
                    // Each result upload overwrites a text file in the startup folder that is
                    // named after the function string.
                    File.WriteAllText(Application.StartupPath + "\\" + ipcData.sFunc + ".txt", ipcData.jsonData);
                    //发起web调用
                    var intf = InterfaceAnalysis.INTFs.Where(a => a.Name == "上传采集成果").FirstOrDefault();
                    NetUtils.HttpRequest(intf.Url, ipcData.jsonData);
                    return;
                }
                else if (ipcData.sFunc == "上传任务失败作废的错误信息")
                {
                    var taskFailedInfo = JsonUtils.FromJSON<TaskFailedInfo>(ipcData.jsonData);

                    try
                    {
                        //封装为表格化的数据
                        var parm = new NameValueCollection();
                        parm.Add("taskId", taskFailedInfo.taskId.ToString());
                        parm.Add("level", taskFailedInfo.level);
                        parm.Add("description", taskFailedInfo.description);
                        parm.Add("exceptionInfo", taskFailedInfo.exceptionInfo);

                        dynamic fileDynamic = new System.Dynamic.ExpandoObject();
                        fileDynamic.fileName = taskFailedInfo.filename;
                        // The file named in the message is read whole from fileFolder; a missing
                        // file throws into the inner catch, which logs it and still returns.
                        System.IO.FileStream fs = new System.IO.FileStream(taskFailedInfo.fileFolder + "\\" + taskFailedInfo.filename, FileMode.Open);
                        byte[] bt = new byte[fs.Length];
                        fs.Read(bt, 0, bt.Length);
                        fs.Close();
                        fileDynamic.fileByte = bt;
                        fileDynamic.file = "file";

                        //调用WEB接口
                        Console.WriteLine("上传任务失败作废的错误信息"+ InterfaceAnalysis.INTFs.Where(a => a.Name == "上传任务失败作废的错误信息").FirstOrDefault().Url);
                        Console.WriteLine(JsonUtils.ToJSON(taskFailedInfo));

                        // The four form fields and the file bytes are sent as one multipart form
                        // to the endpoint looked up by name.
                        string result = NetUtils.PostMultipartFormDataAsync(InterfaceAnalysis.INTFs.Where(a => a.Name == "上传任务失败作废的错误信息").FirstOrDefault().Url, null, parm, fileDynamic);
                    }
                    catch (Exception ex) {
                        Console.WriteLine("上传任务失败作废的错误信息{0}", ex.ToString());
                    }
                    return;
                }
                #endregion

                else
                {
                    // The rest of the messages, including void, completion and idle-while-busy,
                    // are sent to the TCP side as a dictionary.
                    retData = JsonUtils.FromJSON<Dictionary<string, object>>(ipcData.jsonData);
                    TTcpManager.Instance.Send(ipcData.sFunc, retData);
                    
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ProcessIPCRequest{0}", ex.ToString());
            }
        }
        #endregion
    }
}
