/*
 * Holds a version string and changelog text for an update prompt, and turns the prompt's update
 * command into an AppDoUpdatestMessage on App.MessageHub, with itself as sender, so the update
 * work happens in whatever subscribes to that message.
 */
using System;
using ElriZa.Libs;
using ElriZa.Messages;

namespace ElriZa.ViewModels
{
    public class UpdateInfoViewModel : BaseViewModel
    {
        private string version;
        private string changelog;
        /// <summary>
        /// Every set raises PropertyChanged, even when the value is unchanged.
        /// </summary>
        public string Version
        {
            set
            {
                version = value;
                RaisePropertyChanged("Version");
            }
            get { return version; }
        }

        public string Changelog
        {
            set
            {
                changelog = value;
                RaisePropertyChanged("Changelog");
            }
            get { return changelog; }
        }

        public RelayCommand UpdateCommand { get; }

        public UpdateInfoViewModel(string version, string changelog)
        {
            UpdateCommand = new RelayCommand(OnUpdateCommand);
            Version = version; 
            Changelog = changelog;
        }

        private void OnUpdateCommand(object obj)
        {
            App.MessageHub.Publish<AppDoUpdatestMessage>(new AppDoUpdatestMessage(this));
        }
    }

}
