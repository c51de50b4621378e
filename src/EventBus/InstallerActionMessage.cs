using BRIVABEX.Installer.Engine;
using System.Collections.Generic;

namespace BRIVABEX.Installer.EventBus
{
    public class InstallerActionMessage
    {
        public object Sender { get; private set; }

        public InstallerAction Action { get; private set; }

        /// <summary>
        /// Values shown with the action, such as device_name; may be null.
        /// </summary>
        public IDictionary<string, string> Values { get; private set; }

        public InstallerActionMessage(object sender, InstallerAction action, IDictionary<string, string> values)
        {
            Sender = sender;
            Action = action;
            Values = values;
        }
    }
}
