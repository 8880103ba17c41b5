using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace Flow.Core
{
    /// <summary>
    /// Watches one registry value and raises RegistryKeyChangedEvent, on a pool thread, when any
    /// process changes it. Start takes the value as it stands then, so a change made between Stop
    /// and Start is not reported. A missing value counts as the initial value.
    /// </summary>
    public class RegistryMonitor<T>
    {
        public class RegistryValueEventArgs : EventArgs
        {
            public T valueAfter;
        }

        private const int PollInterval = 100;   // milliseconds

        public event EventHandler RegistryKeyChangedEvent;

        public string _registryValueName;

        private readonly RegistryHive hive;
        private readonly string key;
        private readonly T initial;
        private readonly object sync = new object();
        private Timer timer;
        private bool running;
        private T lastValue;

        public RegistryMonitor(RegistryHive hive, string key, string valueName, T initial)
        {
            this.hive = hive;
            this.key = key;
            this._registryValueName = valueName;
            this.initial = initial;
        }

        public void Start()
        {
            lock (sync)
            {
                lastValue = Read(initial);
                running = true;
                if (timer == null)
                {
                    timer = new Timer(Poll);
                }
                timer.Change(PollInterval, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                running = false;
            }
        }

        private T Read(T fallback)
        {
            try
            {
                var value = RegistryUtils.GetValue(hive, key, _registryValueName);
                return value == null ? initial : (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        // Runs one poll at a time: the timer is armed again only after the event has been handled.
        private void Poll(object state)
        {
            T value;
            bool changed;
            lock (sync)
            {
                if (!running)
                {
                    return;
                }
                value = Read(lastValue);
                changed = !EqualityComparer<T>.Default.Equals(value, lastValue);
                lastValue = value;
            }

            var handler = RegistryKeyChangedEvent;
            if (changed && handler != null)
            {
                try
                {
                    handler(this, new RegistryValueEventArgs { valueAfter = value });
                }
                catch (Exception ex)
                {
                    FlowLog.Log("Flow.Core.RegistryMonitor", Severity.ERR, _registryValueName, ex);
                }
            }

            lock (sync)
            {
                if (running)
                {
                    timer.Change(PollInterval, Timeout.Infinite);
                }
            }
        }
    }
}
