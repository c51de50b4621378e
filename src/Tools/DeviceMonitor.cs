/*
 * Works out which state the target device is in by merging device listings from adb, optionally
 * from fastboot and optionally from Heimdall detection, all keyed by serial. GetDeviceState polls
 * this merged map until it yields a known state. WaitForState and WaitForAnyState then retry
 * GetDeviceState a fixed number of times. UseFastboot and UseHeimdall are shared switches that
 * device classes flip around steps where a tool must be left out or included.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVABEX.Installer.Tools
{
    public class DeviceMonitor : ToolBase
    {
        public DeviceMonitor()
        {
            // Fastboot is polled by default, while Heimdall is polled only when a device class
            // turns it on.
            this.UseFastboot = true;
            this.UseHeimdall = false;
        }

        /// <summary>
        /// Milliseconds slept between polls, used both while the state is unknown and between wait
        /// attempts.
        /// </summary>
        private static readonly int STATE_WAIT_DURATION = 5000;
        
        private bool _useFastboot;

        public bool UseFastboot
        {
            get
            {
                return this._useFastboot;
            }
            set
            {
                this._useFastboot = value;
            }
        }

        private bool _useHeimdall;

        public bool UseHeimdall
        {
            get
            {
                return this._useHeimdall;
            }
            set
            {
                this._useHeimdall = value;
            }
        }

        public IDictionary<string, DeviceState> GetDevices()
        {
            DevicesResultParser devicesParser = new DevicesResultParser();
            
            // Adb and fastboot write into the same parser, so its Result holds entries from both
            // listings.
            this.Installer.GetTool<Adb>().Devices(devicesParser);

            if (this.UseFastboot)
            {
                this.Installer.GetTool<Fastboot>().Devices(devicesParser);
            }

            IDictionary<string, DeviceState> devices = devicesParser.Result;

            if (this.UseHeimdall && this.Installer.GetTool<Heimdall>().DetectDevice())
            {
                // Heimdall's detect gives no serial, so the entry goes under the installer's
                // serial, or under "download" when none is set, and it overwrites any adb or
                // fastboot entry for that key.
                devices[this.Installer.Serial ?? "download"] = DeviceState.Download; 
            }

            return devices;
        }
        
        public DeviceState GetDeviceState()
        {            
            DeviceState state = DeviceState.Unknown;

            while (true)
            {
                // If the serial is absent, TryGetValue leaves the enum's default value in state,
                // and the loop only continues while the result equals Unknown, with no attempt
                // limit.
                this.GetDevices().TryGetValue(this.Installer.Serial, out state);

                if (state == DeviceState.Unknown)
                {
                    this.Installer.Sleep(DeviceMonitor.STATE_WAIT_DURATION);
                }
                else
                {
                    break;
                }
            }

            return state;
        }
        
        public bool WaitForState(DeviceState state)
        {
            // Checks up to 30 times with a 5-second sleep after each miss, so a state that never
            // appears returns false after 150 seconds of sleeping plus the polling time.
            for (int attempts = 0; attempts < 30; attempts++)
            {
                if (this.GetDeviceState() == state)
                {
                    return true;
                }
                
                this.Installer.Sleep(DeviceMonitor.STATE_WAIT_DURATION);
            }

            return false;
        }
        
        public bool WaitForAnyState(out DeviceState state, params DeviceState[] states)
        {
            // state holds the last state seen even when false is returned, so callers can inspect
            // it.
            state = DeviceState.Unknown;

            for (int attempts = 0; attempts < 30; attempts++)
            {
                state = this.GetDeviceState();

                if (states.Contains(state))
                {
                    return true;
                }

                this.Installer.Sleep(DeviceMonitor.STATE_WAIT_DURATION);
            }

            return false;
        }
    }
}
