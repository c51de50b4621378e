namespace BRIVABEX.Installer.Engine
{
    /// <summary>
    /// Unknown comes first, so a serial missing from the device list reads as Unknown.
    /// </summary>
    public enum DeviceState
    {
        Unknown,
        Device,
        Recovery,
        Offline,
        Unauthorized,
        Fastboot,
        Sideload,
        Download
    }
}
