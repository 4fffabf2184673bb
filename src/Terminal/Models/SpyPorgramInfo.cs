/*
 * Serializable definition of one collector program: its key, display name, executable path and
 * task timeout in seconds.
 */
using System;

namespace Terminal.Models
{    /// <summary>
     /// 采集器程序信息
     /// </summary>
    [Serializable]
    public class SpyPorgramInfo
    {
        public string SpyKey { get; set; }
        public string SpyName { get; set; }
        public string StartSpyPath { get; set; }
        public int TaskTimeoutSec { get; set; }

    }

}
