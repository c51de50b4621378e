/*
 * Carries one progress report on the event bus. When IsIndeterminate is set, ConsoleFrontEnd
 * ignores Progress and prints a single working line.
 */
namespace BRIVABEX.Installer.EventBus
{
    /// <summary>
    /// Progress 0-100 within the current ProgressStep.
    /// </summary>
    public class ProgressChangedMessage
    {
        public object Sender { get; private set; }

        public int Progress { get; private set; }

        public bool IsIndeterminate { get; private set; }

        public ProgressChangedMessage(object sender, int progress, bool isIndeterminate)
        {
            Sender = sender;
            Progress = progress;
            IsIndeterminate = isIndeterminate;
        }
    }
}
