/*
 * Failure report from a collector: the task, its level, a description, exception detail, and the
 * name and folder of a file to attach.
 */
namespace DataBridge.TaskFailed
{
    public class TaskFailedInfo
    {
        public long taskId { get; set; }
        public string level { get; set; }
        public string description { get; set; }
        public string exceptionInfo { get; set; }
        public string filename { get; set; }
        public string fileFolder { get; set; }
    }
}
