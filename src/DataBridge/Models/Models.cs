/*
 * Data shapes exchanged with the server; CollectorInfo is the per-collector entry sent in
 * collector status reports.
 */
namespace DataBridge.Models
{
    public class DeployPackInfo
    {
    }

    public class BasicData
    {
    }

    /// <summary>
    /// 采集器状态 state: 1空闲 2掉线 3正在工作
    /// </summary>
    public class CollectorInfo
    {
        public string beforeTime { get; set; }
        public int state { get; set; }
        public string type { get; set; }
        public string key { get; set; }
        public string virtualId { get; set; }
    }
}
