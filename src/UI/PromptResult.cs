namespace BRIVABEX.Installer.UI
{
    /// <summary>
    /// The user's answer to a prompt; Cancel, "not now", is the default.
    /// </summary>
    public enum PromptResult
    {
        Cancel,
        Start
    }
}
