/*
 * Finds USB devices through the Zadic tool and installs drivers for them. GetUSBDeviceList asks
 * Zadic for every device. CreateUSBDeviceLibrary turns the name-to-id map into USBDevice objects
 * and keeps only those with vendor id 04E8 and a matching display name. InstallDriver then runs
 * Zadic again against one such device with a chosen driver type. HeimdallDevice uses this library
 * on Windows before each flash attempt.
 */
using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.Parsers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BRIVABEX.Installer.Tools
{
    public class Zadic : ToolBase
    {
        public Zadic()
        {
        }
        
        public bool DeviceInDownloadMode()
        {
            Dictionary<string, USBDevice> library = this.CreateUSBDeviceLibrary();

            // Every library entry has already passed the IsHeimdallDevice filter, so this is true
            // whenever Zadic lists any matching device.
            if (this.LibraryContainsHeimdallDevice(library))
            {
                return true;
            }

            return false;
        }
                
        public void InstallDriver(string driverType, USBDevice usbDevice)
        {
            var zadicArgs = usbDevice.GetZadicArguments();
            this.AddDriverType(zadicArgs, driverType);
            // Zadic runs on a worker thread that also sleeps 8 seconds after the command ends, and
            // Join waits at most 30 seconds, after which the method returns while the thread keeps
            // running.
            Thread zadicThread = new Thread(() =>
            {
                this.Execute(Tool.Zadic, zadicArgs.ToArray());
                Thread.Sleep(8000);
            });
            zadicThread.Start();
            zadicThread.Join(30000);
        }

        private void AddDriverType(List<string> zadicArgs, string driverType)
        {
            // A null driver type leaves the --drivertype argument out.
            if (driverType != null)
            {
                zadicArgs.Add("--drivertype");
                zadicArgs.Add(driverType);
            }
        }

        public Dictionary<string, USBDevice> CreateUSBDeviceLibrary()
        {
            return this.CreateUSBDeviceLibrary(this.GetUSBDeviceList());
        }

        /// <summary>
        /// Keys are display names and values are VENDOR:PRODUCT id strings, and an id without a
        /// colon throws in the USBDevice constructor.
        /// </summary>
        public Dictionary<string, USBDevice> CreateUSBDeviceLibrary(IDictionary<string, string> deviceList)
        {
            Dictionary<string, USBDevice> library = new Dictionary<string, USBDevice>();
            foreach(string deviceName in deviceList.Keys)
            {
                USBDevice device = new USBDevice(deviceName, deviceList[deviceName]);
                // Both checks are case-sensitive: the vendor must be exactly 04E8 in uppercase and
                // the name must start with Gadget Serial or MSM8.
                if (device.IsSamsungDevice && device.IsHeimdallDevice)
                {
                    library.Add(deviceName, device);
                }
            }
            return library;
        }

        public bool LibraryContainsHeimdallDevice(Dictionary<string, USBDevice> library)
        {
            foreach (USBDevice device in library.Values)
            {
                if (device.IsHeimdallDevice) 
                    return true;
            }
            return false;
        }
        
        private IDictionary<string, string> GetUSBDeviceList()
        {
            ZadicDeviceDetectionResultParser parser = new ZadicDeviceDetectionResultParser();
            // Lists all devices without prompting, and the parser maps each device name to its id
            // string.
            this.Execute(Tool.Zadic, parser, new string[] { "--vid", "1", "--pid", "1", "--usealldevices", "--noprompt" });
            return parser.Result;
        }

        public class USBDevice
        {
            /// <summary>
            /// Identifier must contain a colon; "ABCD:1234" gives VendorId "ABCD" and ProductId
            /// "1234", and with no colon ids[1] throws IndexOutOfRangeException.
            /// </summary>
            public USBDevice(String name, String identifier)
            {
                DisplayName = name;
                string[] ids = identifier.Split(':');
                VendorId = ids[0];
                ProductId = ids[1];
            }

            private String _displayName;

            public String DisplayName
            {
                get
                {
                    return this._displayName;
                }
                set
                {
                    this._displayName = value;
                }
            }

            private String _vendorId;

            public String VendorId
            {
                get
                {
                    return this._vendorId;
                }
                set
                {
                    this._vendorId = value;
                }
            }

            private String _productId;

            public String ProductId
            {
                get
                {
                    return this._productId;
                }
                set
                {
                    this._productId = value;
                }
            }

            public bool IsSamsungDevice
            {
                get
                {
                    // This is a plain string comparison, so a lowercase "04e8" does not match.
                    return this.VendorId == "04E8";
                }
            }

            public bool IsHeimdallDevice
            {
                get
                {
                    return this.DisplayName.StartsWith("Gadget Serial") || this.DisplayName.StartsWith("MSM8");
                }
            }

            /// <summary>
            /// VendorId 04E8, ProductId 1234 and the name Gadget Serial give --vid 0x04E8 --pid
            /// 0x1234 --usealldevices --noprompt --devicename "Gadget Serial". Each call builds a
            /// new list, so the --drivertype that InstallDriver appends does not carry over to
            /// other calls.
            /// </summary>
            public List<string> GetZadicArguments()
            {
                var zadicArgs = new List<string>();
                zadicArgs.Add("--vid");
                zadicArgs.Add("0x" + this.VendorId);
                zadicArgs.Add("--pid");
                zadicArgs.Add("0x" + this.ProductId);
                zadicArgs.Add("--usealldevices");
                zadicArgs.Add("--noprompt");
                zadicArgs.Add("--devicename");
                zadicArgs.Add(this.DisplayName);

                return zadicArgs;
            }
        }
    }
}
