namespace BRIVABEX.Installer.Devices
{
    /// <summary>
    /// Recovery lives in the kernel image on these phones.
    /// </summary>
    public class SamsungCombinedBootDevice : HeimdallDevice
    {
        protected override string RecoveryPartitionName
        {
            get { return "KERNEL"; }
        }
    }
}
