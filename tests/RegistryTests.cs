using System;
using System.Threading;
using Flow.Core;
using Microsoft.Win32;
using Xunit;

namespace Flow.Core.Tests
{
    // Runs on Mono's file-backed registry; each test uses a key of its own under TestKey.
    public class RegistryTests : IDisposable
    {
        private const string TestKey = @"SOFTWARE\Flow\AppFollowerTests";
        private readonly string key = TestKey + @"\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                baseKey.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void ModeValueRoundTripsWithTheWriterBit()
        {
            // as a menu pick writes ModeStatus and the constructor reads it back
            Assert.True(RegistryUtils.WriteInt32(RegistryHive.LocalMachine, key, "ModeStatus", (int)GlobalDefinitions.OutputModeValues.OutputMovie | 0x40000000));
            var mode = -1;
            Assert.True(RegistryUtils.ReadInt32(RegistryHive.LocalMachine, key, "ModeStatus", ref mode));
            Assert.Equal(GlobalDefinitions.OutputModeValues.OutputMovie, (GlobalDefinitions.OutputModeValues)(mode & ~0x40000000));

            Assert.True(RegistryUtils.WriteString(RegistryHive.LocalMachine, key, "FollowerAppToClose", "zoom"));
            var follower = string.Empty;
            Assert.True(RegistryUtils.ReadString(RegistryHive.LocalMachine, key, "FollowerAppToClose", ref follower));
            Assert.Equal("zoom", follower);
        }

        [Fact]
        public void MissingValuesLeaveTheDefaults()
        {
            var mode = -1;
            var follower = string.Empty;
            Assert.False(RegistryUtils.ReadInt32(RegistryHive.LocalMachine, key, "ModeStatus", ref mode));
            Assert.False(RegistryUtils.ReadString(RegistryHive.LocalMachine, key, "FollowerAppToClose", ref follower));
            Assert.Equal(-1, mode);
            Assert.Equal(string.Empty, follower);
        }

        [Fact]
        public void TextInADwordPlaceFailsTheRead()
        {
            RegistryUtils.WriteString(RegistryHive.LocalMachine, key, "UtilStatus", "close");
            var util = 7;
            Assert.False(RegistryUtils.ReadInt32(RegistryHive.LocalMachine, key, "UtilStatus", ref util));
            Assert.Equal(7, util);
        }

        private RegistryMonitor<int> Watch(string name, AutoResetEvent changed, int[] after)
        {
            var monitor = new RegistryMonitor<int>(RegistryHive.LocalMachine, key, name, 0);
            monitor.RegistryKeyChangedEvent += (sender, e) =>
            {
                after[0] = ((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter;
                changed.Set();
            };
            return monitor;
        }

        [Fact]
        public void MonitorReportsAChangeWithTheNewValue()
        {
            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, key, "SspStatus", 0x40000001);
            var changed = new AutoResetEvent(false);
            var after = new int[1];
            var monitor = Watch("SspStatus", changed, after);
            monitor.Start();
            Assert.False(changed.WaitOne(400));   // the value it starts on is no change

            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, key, "SspStatus", 0x40000002);
            Assert.True(changed.WaitOne(3000));
            Assert.Equal(0x40000002, after[0]);
            Assert.Equal("SspStatus", monitor._registryValueName);
            monitor.Stop();
        }

        [Fact]
        public void MonitorSkipsAWriteBetweenStopAndStart()
        {
            var changed = new AutoResetEvent(false);
            var after = new int[1];
            var monitor = Watch("IbnrStatus", changed, after);
            monitor.Start();

            // the follower's own write
            monitor.Stop();
            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, key, "IbnrStatus", 0x40000101);
            monitor.Start();
            Assert.False(changed.WaitOne(400));

            // a missing value counts as the initial value
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (var sub = baseKey.OpenSubKey(key, true))
            {
                sub.DeleteValue("IbnrStatus");
            }
            Assert.True(changed.WaitOne(3000));
            Assert.Equal(0, after[0]);
            monitor.Stop();
        }
    }
}
