/*
 * Carries an available update's version string and changelog text to whoever shows the update
 * view. Both are stored exactly as passed and cannot change afterwards.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class AppShowUpdateViewMessage : TinyMessageBase
    {
        public string UpdateVersion { get; }
        public string Changelog { get; }
        public AppShowUpdateViewMessage(object sender, string version, string changelog) : base(sender)
        {
            UpdateVersion = version;
            Changelog = changelog;
        }
    }
}
