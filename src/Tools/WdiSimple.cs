/*
 * Runs wdi-simple silently with driver type 2 for the given vendor and product ids, then sleeps
 * five seconds through the installer before returning.
 */
namespace BRIVABEX.Installer.Tools
{
    public class WdiSimple : ToolBase
    {
        public WdiSimple()
        {
        }
        
        public void InstallWinUsb(string vendorId, string productId)
        {
            this.Execute(Tool.WdiSimple, "--vid", vendorId, "--pid", productId, "--type", "2", "--silent");
            this.Installer.Sleep(5000);
        }
    }
}
