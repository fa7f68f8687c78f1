/*
 * Holds a check result or an API error for display as indented JSON text, and lets the user copy
 * that text. Setting MarkingCodeCheckResult or Error overwrites JsonData, so whichever of the two
 * was set last decides what is shown. Copy sends JsonData to the clipboard and reports the outcome
 * through a tray balloon message.
 */
using System.Windows;
using ElriZa.Core;
using ElriZa.Messages;
using ElriZa.Core.Enum;
using ElriZa.DTO;
using ElriZa.Helpers;
using ElriZa.Libs;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;
using OneOf;

namespace ElriZa.ViewModels
{
    public class DetailsViewModel : BaseViewModel
    {
        private string jsonData;
        private OneOf<MarkingCheckResult, TSPIoTCheckResult> markingCodeCheckResult;
        private SyririoKassaApiException error;
        
        public string JsonData
        {
            get
            {
                return jsonData;
            }
            set
            {
                jsonData = value;
                RaisePropertyChanged("JsonData");
            }
        }
        
        public OneOf<MarkingCheckResult, TSPIoTCheckResult> MarkingCodeCheckResult
        {
            get
            {
                return markingCodeCheckResult;
            }

            set
            {
                markingCodeCheckResult = value;

                // Both union cases are widened to object so that one serializer call handles
                // either result type.
                var obj = markingCodeCheckResult.Match(
                    markingCheckResult => (object)markingCheckResult, 
                    tspIoTCheckResult => tspIoTCheckResult
                );

                JsonData = JsonConvert.SerializeObject(obj, Formatting.Indented);
                RaisePropertyChanged("MarkingCodeCheckResult");
            }
        }

        public SyririoKassaApiException Error
        {
            get
            {
                return error;
            }

            set
            {
                error = value;
                // Only the title and the description are serialized, as an anonymous object, not
                // the whole exception.
                JsonData = JsonConvert.SerializeObject(new { Title = this.error.Title, Message = this.error.Desctiption }, Formatting.Indented);
                RaisePropertyChanged("Error");
            }
        }

        public RelayCommand CopyCommand { get; }

        private void Copy(object obj)
        {
            // The helper reports success as a bool, which chooses between the two balloon texts.
            var result = ClipboardHelper.Insert(this.JsonData, ClipboardActionModeEnum.WithoutInsertion);
            var message = "Cкопированo в буфер обмена";
            if (!result)
            {
                message = "Не удалось скопировать в буфер обмена";
            }

            App.MessageHub.Publish(new TrayShowBalloonMessage(this, message));
        }

        public DetailsViewModel()
        {
            this.CopyCommand = new RelayCommand(Copy);
        }
    }
}
