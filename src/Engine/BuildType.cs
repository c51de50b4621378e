/*
 * Five build kinds: latest, plus snapshot and stable, each also signed.
 */
namespace BRIVABEX.Installer.Engine
{
    public enum BuildType
    {
        Latest,
        Snapshot,
        SignedSnapshot,
        Stable,
        SignedStable
    }
}
