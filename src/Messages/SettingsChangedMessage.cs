/*
 * Lists which settings changed and whether the program counts as configured. Both are public
 * fields that any receiver can overwrite, and the list is the caller's own instance rather than a
 * copy.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class SettingsChangedMessage : TinyMessageBase
    {
        public List<string> ChangedSettings;
        public bool IsConfigured;

        public SettingsChangedMessage(object sender, List<string> changedSettings, bool isConfigured) : base(sender)
        {
            ChangedSettings = changedSettings;
            IsConfigured = isConfigured;
        }
    }
}
