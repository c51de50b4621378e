/*
 * Names five external tools; Adb and Fastboot are among them.
 */
namespace BRIVABEX.Installer.Tools
{
    public enum Tool
    {
        Adb,
        Fastboot,
        Heimdall,
        WdiSimple,
        Zadic
    }
}
