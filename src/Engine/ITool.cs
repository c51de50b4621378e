/*
 * Lets a tool wrapper be given the installer it works for.
 */
namespace BRIVABEX.Installer.Engine
{
    public interface ITool
    {
        DefaultInstaller Installer { get; set; }
    }
}
