using BRIVABEX.Installer.Tools;
using System;

namespace BRIVABEX.Installer.Devices
{
    public class OppoDevice : FastbootDevice
    {
        protected override bool IsDeviceLocked()
        {
            // Never reported as locked, so Unlock runs only after a failed flash.
            return false;
        }

        protected override void OnInstall()
        {
            // Prepopulate the currently known-good serial number for flashing. This overcomes the issue
            // where the device might enumerate with two or more serial numbers due to two serial number
            // configurations in the firmware, and Android does not return the current "active" serial
            // number to us (or does not know which one is which).

            string serial = this.Adb.Shell("getprop ro.serialno");

            // The serial is read before rebooting, since adb shell is unavailable in the
            // bootloader.
            this.Adb.RebootBootloader();

            // Trim removes the line ending from shell output so fastboot -s gets the bare serial.
            this.Installer.Serial = serial.Trim();

            base.OnInstall();
        }
    }
}
