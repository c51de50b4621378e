/*
 * Tells subscribers which part of the overall bar the later ProgressChangedMessage values fall
 * into.
 */
using BRIVABEX.Installer.UI;

namespace BRIVABEX.Installer.EventBus
{
    public class SetProgressStepMessage
    {
        public object Sender { get; private set; }

        public ProgressStep Step { get; private set; }

        public SetProgressStepMessage(object sender, ProgressStep step)
        {
            Sender = sender;
            Step = step;
        }
    }
}
