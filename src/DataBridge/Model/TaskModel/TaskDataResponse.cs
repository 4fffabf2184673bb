/*
 * Shape of a task reply whose data is a free-form JSON object and is null when no task is given.
 */
using System.Collections.Generic;

namespace DataBridge.Model.TaskModel
{
    public class TaskDataResponse
    {
        public MQParam data { get; set; }
    }

    /// <summary>
    /// 任务内容，原样转交采集器
    /// </summary>
    public class MQParam : Dictionary<string, object>
    {
    }
}
