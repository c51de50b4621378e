using BRIVABEX.Installer.Engine;
using BRIVABEX.Installer.UI;
using System.Collections.Generic;

namespace BRIVABEX.Installer.EventBus
{
    /// <summary>
    /// An action the user answers; the subscriber that asks sets Result.
    /// </summary>
    public class InstallerActionWithPromptMessage : InstallerActionMessage
    {
        public PromptResult Result { get; set; }

        public InstallerActionWithPromptMessage(object sender, InstallerAction action, IDictionary<string, string> values)
            : base(sender, action, values)
        {
        }
    }
}
