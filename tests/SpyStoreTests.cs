/*
 * Tests of the terminal's collector store: launching a collector for a dispatched task,
 * remembering the last run in config, idle reports, the restart monitor, status states and the
 * case with no collector list. Several tests put SpyTimes values into SpyStore.Instance.IpcObjs to
 * fake run, call and result times. They then wait for the store to replace or keep that entry.
 * Most tests call Harness.Collector first so collector spy is running before they change state.
 */
using CommonUtils.Common;
using CommonUtils.Managers;
using DataBridge.Model.TaskModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Terminal.Model;
using Terminal.Models;
using Terminal.Service;
using Xunit;

namespace Tests
{
    public class SpyStoreTests
    {
        [Fact]
        public void Start_RegistersIpcChannelAndConnectsToServer()
        {
            // Waiting for the first idle report ensures the terminal has started before the
            // channels are inspected.
            Harness.Line("终端报告空闲");
            var channel = ChannelServices.RegisteredChannels.OfType<IpcChannel>().Single();
            // Exactly one IPC channel may be registered, and its URL for key spy must contain
            // /Terminal.
            Assert.Contains("/Terminal", channel.GetUrlsForUri("spy")[0]);
        }

        [Fact]
        public void SpyStart_WithoutTaskType_ReportsIdle()
        {
            var mark = Harness.Mark();
            // TaskType is saved and restored so later tests see the same state.
            var type = SpyStore.Instance.TaskType;
            SpyStore.Instance.TaskType = null;
            SpyStore.Instance.SpyStart("spy");
            SpyStore.Instance.TaskType = type;
            var report = JsonUtils.FromJSON<Dictionary<string, string>>(Harness.Line("终端报告空闲", mark).jsonData);
            // recentCollected must carry the LastRun config value, or an empty string when none is
            // saved.
            Assert.Equal(ConfigManager.Read(SpyStore.LastRun_ConfigName) ?? "", report["recentCollected"]);
        }

        [Fact]
        public void TaskDispatch_StartsConfiguredCollectorAndSavesLastRun()
        {
            var args = Harness.SpyPath + ".args";
            // Removing the old args file means only this launch can satisfy the check.
            File.Delete(args);
            // A different last run is set so that the change to spy can be seen.
            ConfigManager.Set(SpyStore.LastRun_ConfigName, "none");
            SpyStore.Instance.TaskType = null;
            Harness.Dispatch("spy");
            // The script must receive the IPC channel name and the collector key as its arguments.
            Harness.Until(() => File.Exists(args) && File.ReadAllText(args).Trim() == "Terminal spy");
            Harness.Until(() => ConfigManager.Read(SpyStore.LastRun_ConfigName) == "spy");
        }

        [Fact]
        public void SpyStart_UnknownKey_StartsNothing()
        {
            Harness.Collector();
            SpyStore.Instance.SpyStart("unknown");
            Assert.False(SpyStore.Instance.IpcObjs.ContainsKey("unknown"));
            // An unknown key launches nothing and leaves the last run as spy.
            Assert.Equal("spy", ConfigManager.Read(SpyStore.LastRun_ConfigName));
        }

        [Fact]
        public void Monitor_RestartsCollectorWithoutResultWithinTimeout()
        {
            Harness.Collector();
            // A run started an hour ago with no result is far past the 30 second timeout. The
            // monitor is expected to restart the collector, which shows as a new SpyTimes in place
            // of this one.
            var times = SpyStore.Instance.IpcObjs["spy"] = new SpyTimes { runTIme = DateTime.Now.AddHours(-1) };
            Harness.Until(() => SpyStore.Instance.IpcObjs["spy"] != times);
        }

        [Theory]
        [InlineData(-60, true)]
        [InlineData(0, false)]
        public void Monitor_WithResult_TimesOutFromLastResult(int resultMinutesAgo, bool restarted)
        {
            Harness.Collector();
            // A result 60 minutes ago is past the timeout counted from that result, so the
            // collector is restarted; a result just now is within the timeout even though the run
            // began an hour ago, so the entry is kept.
            var times = SpyStore.Instance.IpcObjs["spy"] = new SpyTimes { runTIme = DateTime.Now.AddHours(-1), lastTaskTime = DateTime.Now.AddMinutes(resultMinutesAgo) };
            // For the kept case, the test first waits 12 seconds so a wrong restart has time to
            // appear, and Until then only confirms the entry is unchanged.
            Thread.Sleep(restarted ? 0 : 12000);
            Harness.Until(() => (SpyStore.Instance.IpcObjs["spy"] != times) == restarted);
        }

        [Fact]
        public void CollectorIdleReport_ShowsCollectorOnline()
        {
            var collector = Harness.Collector();
            SpyStore.Instance.TaskData = new MQParam();
            collector.SendToServer(new DataBridge.IPCTransObj("采集器报告空闲", "{}"));
            // Even with a task set, an idle report must keep the collector from state 2, which the
            // models mark as offline.
            Assert.NotEqual(2, SpyStore.Instance.GetInfos().Single().state);
        }

        [Theory]
        [InlineData(0, 0, 3)]
        [InlineData(0, -10, 1)]
        [InlineData(-1, 0, 2)]
        public void GetInfos_StateFromLastCallAndLastResult(int callMinutesAgo, int resultMinutesAgo, int state)
        {
            Harness.Collector();
            SpyStore.Instance.IpcObjs["spy"] = new SpyTimes { lastCallTime = DateTime.Now.AddMinutes(callMinutesAgo), lastTaskTime = DateTime.Now.AddMinutes(resultMinutesAgo) };
            // Call now with result now gives 3, working; call now with result 10 minutes ago gives
            // 1, idle; call a minute ago gives 2, offline.
            Assert.Equal(state, SpyStore.Instance.GetInfos().Single().state);
        }

        [Fact]
        public void CheckRestartInterval_DoesNothingWhileIntervalIsZero()
        {
            Harness.Collector();
            // The restart check must leave collector spy in place.
            SpyStore.Instance.CheckRestartInterval();
            Assert.True(SpyStore.Instance.IpcObjs.ContainsKey("spy"));
        }

        [Fact]
        public void MissingSpyProgramInfoFile_GetsOneSampleEntryAndRunsWithNone()
        {
            // Touching Harness runs its static constructor, so the terminal is set up before the
            // config is changed here.
            Harness.Mark();
            var configured = ConfigManager.Read("SpyProgramInfoPath");
            var path = Path.Combine(MachineUtils.CurrentFolder, "empty.json");
            File.Delete(path);
            // Points the store at a file that does not exist.
            ConfigManager.Set("SpyProgramInfoPath", "empty.json");
            try
            {
                // Builds a separate store through its non-public constructor, so the shared
                // instance is untouched.
                var store = (SpyStore)Activator.CreateInstance(typeof(SpyStore), true);
                Assert.Empty(store.GetInfos());
                // The new store reports no collectors, yet it writes the missing file with one
                // sample entry named 示例采集器.
                Assert.Equal("示例采集器", JsonUtils.FromJSON<List<SpyPorgramInfo>>(File.ReadAllText(path)).Single().SpyName);
            }
            finally
            {
                // The real path is restored even when an assertion fails.
                ConfigManager.Set("SpyProgramInfoPath", configured);
            }
        }
    }
}
