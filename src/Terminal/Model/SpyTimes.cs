/*
 * Holds one collector's timestamps; the constructor stamps the launch time now and leaves the
 * idle-call and upload times at DateTime.MinValue to mean "not yet".
 */
using System;

namespace Terminal.Model
{
    /// <summary>
    /// 描述采集器启动结束信息以及其他的一些信息
    /// </summary>
    public class SpyTimes
    {
        /// <summary>
        /// 最近一次启动采集器的时间
        /// </summary>
        public DateTime runTIme { get; set; }

        /// <summary>
        /// 最近一次把采集器标记为空闲的时间
        /// </summary>
        public DateTime lastCallTime { get; set; }

        /// <summary>
        /// 最近一次采集成果上传时间
        /// </summary>
        public DateTime lastTaskTime { get; set; }

        /// <summary>
        /// SpyStore.MonitorSpy treats a MinValue lastTaskTime as "no result yet" and measures the
        /// timeout from runTIme instead.
        /// </summary>
        public SpyTimes()
        {
            lastCallTime = DateTime.MinValue;
            lastTaskTime = DateTime.MinValue;
            runTIme = DateTime.Now;
        }
    }
}
