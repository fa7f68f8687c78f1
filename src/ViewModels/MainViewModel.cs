/*
 * Drives the main marking-code window: it takes check results, sale and return outcomes, and
 * device and state notices from the app-wide message hub, and turns them into bindable flags, a
 * reason text and a Base64 envelope for the clipboard. A check response resets every flag, then
 * takes one of four branches: valid or blocked code, emergency mode, API error, or other error.
 * Each branch publishes a tray balloon and a receiver response. Sell and return commands publish
 * requests that carry the identification code stored from an earlier message. Their result
 * messages then flip IsCanBeSold and IsCanBeReturn.
 */
using ElriZa.Core;
using ElriZa.Core.Enum;
using ElriZa.DTO;
using ElriZa.Helpers;
using ElriZa.Libs;
using ElriZa.Messages;
using Newtonsoft.Json;
using OneOf;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace ElriZa.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private bool isComDeviceAvaliable;
        private string base64MarkCode;
        private decimal productPrice;
        private CheckMarkingCodeStateEnum currentState;

        private bool isMarkingCheckRequestSuccesseful;
        private bool isMarkingCodeCheckInLocalTSPIoT;
        private bool isMarkingCheckSuccesseful;
        private bool isCanBeSold;
        private bool isCanBeReturn;
        private string markingCodeCheckReason;
        private bool showDetailsLabel;
        /// <summary>
        /// Holds either a MarkingCheckResult or a TSPIoTCheckResult from the last successful check
        /// request; default when there is none, and it is passed to the details view when error is
        /// null.
        /// </summary>
        private OneOf<MarkingCheckResult, TSPIoTCheckResult> markingCheckResultDetails;

        /// <summary>
        /// Last API failure; when set, ShowDetails opens it in place of MarkingCheckResultDetails.
        /// Each new check response clears it first.
        /// </summary>
        private SyririoKassaApiException error;
        /// <summary>
        /// Identification code taken from the scanned marking code; the sell and return commands
        /// refuse to publish while it is null or empty.
        /// </summary>
        private string cis;

        /// <summary>
        /// Gates CopyCommand's can-execute; set after a blocked code or a non-emergency error so a
        /// failed check's envelope cannot be copied.
        /// </summary>
        private bool isCopyBlocked;

        public RelayCommand ShowSettingsCommand { get; }
        public RelayCommand CopyCommand { get; }
        public RelayCommand ShowDetailsCommand { get; }
        public RelayCommand ShowAuthorizationCommand { get; }

        public RelayCommand SellMakingCodeCommand { get; }
        public RelayCommand ReturnMakingCodeCommand { get; }

        /// <summary>
        /// Cached once so every price parse uses the same culture's separators.
        /// </summary>
        private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Starts as "0" to match productPrice's default of zero.
        /// </summary>
        private string productPriceText = "0";

        public MainViewModel()
        {
            ShowSettingsCommand = new RelayCommand(ShowSettings);
            // Copy is only allowed while isCopyBlocked is false.
            CopyCommand = new RelayCommand(Copy, _ => isCopyBlocked == false);
            ShowDetailsCommand = new RelayCommand(ShowDetails);
            ShowAuthorizationCommand = new RelayCommand(ShowAuthorization);
            SellMakingCodeCommand = new RelayCommand(SellMakingCodeInLocalTSPIoT);
            ReturnMakingCodeCommand = new RelayCommand(ReturnMakingCodeInLocalTSPIoT);

            // These subscriptions are how all outside input reaches the view model; nothing else
            // sets the check state.
            App.MessageHub.Subscribe<ComDeviceAvaliabilityMessage>(OnComDeviceAvaliabilityMessage);
            App.MessageHub.Subscribe<TraySettingsClickMessage>(OnTraySettingsClickMessage);
            App.MessageHub.Subscribe<ViewCloseMessage>(OnViewCloseMessage);
            App.MessageHub.Subscribe<AppStateChangeMessage>(OnChangeStateMessage);
            App.MessageHub.Subscribe<SyririoKassaMarkingCheckApiResponseMessage>(OnSyririoKassaMarkingCheckApiResponseMessage);
            App.MessageHub.Subscribe<ReturnMakingCodeWithoutVerification>(OnReturnMakingCodeWithoutVerification);
            App.MessageHub.Subscribe<SellMakingCodeInLocalTSPIoTResultMessage>(SellMakingCodeInLocalTSPIoTResult);
            App.MessageHub.Subscribe<ReturnMakingCodeInLocalTSPIoTResultMessage>(ReturnMakingCodeInLocalTSPIoTResult);
            App.MessageHub.Subscribe<IdentificationCodeFromMakingCode>(GetCISFromMakingCode);
            App.MessageHub.Subscribe<ReturnMarkingCodeBase64>(OnReturnMarkingCodeBase64);

            // The field already defaults to false, so the equality check in the setter skips this
            // and no change event is raised.
            IsComDeviceAvaliable = false;
            // The setter keeps this false unless verification is set to LocalTSPIoT.
            IsMarkingCodeCheckInLocalTSPIoT = false;
            CurrentState = CheckMarkingCodeStateEnum.None;
        }

        /// <summary>
        /// Handles a code accepted without verification: it reports success, unblocks copying and
        /// clears any previous reason or details. It stores the incoming Base64 text as it is,
        /// without the JSON envelope, and copies that to the clipboard. The sale and return flags
        /// are left untouched.
        /// </summary>
        private void OnReturnMakingCodeWithoutVerification(ReturnMakingCodeWithoutVerification message)
        {
            error = null;

            IsMarkingCheckSuccesseful = true;
            isCopyBlocked = false;

            ShowDetailsLabel = false;

            var resultMessage = "Код скопирован в буфер обмена";

            MarkingCheckResultDetails = default;
            MarkingCodeCheckReason = string.Empty;

            Base64MarkCode = message.MarkingCodeBase64;

            // The balloon is shown either way; only its text depends on whether the clipboard
            // insert succeeded.
            if (!ClipboardHelper.Insert(Base64MarkCode, App.Settings.ClipboardActionMode))
            {
                resultMessage = "Не удалось скопировать в буфер обмена";
            }

            App.MessageHub.Publish(new TrayShowBalloonMessage(this, resultMessage));
        }

        /// <summary>
        /// Wraps the code in a code-only envelope and changes no other state, so existing flags and
        /// reasons stay as they were.
        /// </summary>
        private void OnReturnMarkingCodeBase64(ReturnMarkingCodeBase64 message)
        {
            Base64MarkCode = CreateBase64MarkEnvelope(new Dictionary<string, object>
            {
                {"code", message.MarkingCodeBase64 }
            });
        }

        private void OnComDeviceAvaliabilityMessage(ComDeviceAvaliabilityMessage message)
        {
            IsComDeviceAvaliable = message.IsAvaliable;
        }

        private void OnTraySettingsClickMessage(TraySettingsClickMessage message)
        {
            IsMarkingCodeCheckInLocalTSPIoT = false;
        }

        private void OnViewCloseMessage(ViewCloseMessage message)
        {
        }

        private void OnChangeStateMessage(AppStateChangeMessage message)
        {
            CurrentState = message.State;
        }

        public string Base64MarkCode { get => base64MarkCode; set { base64MarkCode = value; RaisePropertyChanged(nameof(Base64MarkCode)); } }
        /// <summary>
        /// Keeps the raw text the user typed and raises a change for it even when the text is not a
        /// usable price.
        /// </summary>
        public string ProductPriceText
        {
            get => productPriceText;
            set
            {
                if (productPriceText == value)
                    return;

                productPriceText = value;
                RaisePropertyChanged(nameof(ProductPriceText));

                // Parses with ru-RU rules, so the decimal separator is a comma: "12,50" gives
                // 12.50. Text that fails to parse, or parses to a negative such as "-5", leaves
                // ProductPrice at its previous value.
                if (decimal.TryParse(value, NumberStyles.Number, RuCulture, out var result) &&
                    result >= 0)
                {
                    ProductPrice = result;
                }
            }
        }
        public decimal ProductPrice
        {
            get => productPrice;
            set
            {
                // Negatives are clamped to zero; setting -3 while the price is already 0
                // normalises to 0, matches, and returns without raising or publishing.
                var normalizedValue = value < 0 ? 0m : value;

                if (productPrice == normalizedValue)
                    return;

                productPrice = normalizedValue;
                RaisePropertyChanged(nameof(ProductPrice));

                // Published only on a real change, so other subscribers get one
                // GetProductPriceMessage per distinct price.
                App.MessageHub.Publish(new GetProductPriceMessage(this, ProductPrice));
            }
        }
        public CheckMarkingCodeStateEnum CurrentState { get => currentState; set { currentState = value; RaisePropertyChanged(nameof(CurrentState)); } }

        public bool IsComDeviceAvaliable {
            get => isComDeviceAvaliable;
            set
            {
                if (isComDeviceAvaliable == value)
                    return;

                isComDeviceAvaliable = value;
                RaisePropertyChanged(nameof(IsComDeviceAvaliable));
            }
        }

        public bool IsMarkingCheckRequestSuccesseful { get => isMarkingCheckRequestSuccesseful; set { isMarkingCheckRequestSuccesseful = value; RaisePropertyChanged(nameof(IsMarkingCheckRequestSuccesseful)); } }
        public bool IsMarkingCodeCheckInLocalTSPIoT
        {
            get => isMarkingCodeCheckInLocalTSPIoT;
            set
            {
                // Outside LocalTSPIoT mode any value is stored as false. A change is raised in
                // both cases, so the view always re-reads it.
                if (App.Settings.TypeMarkingCodeVerification == TypeMarkingCodeVerificationEnum.LocalTSPIoT)
                {
                    isMarkingCodeCheckInLocalTSPIoT = value;
                } 
                else
                {
                    isMarkingCodeCheckInLocalTSPIoT = false;
                }

                RaisePropertyChanged(nameof(IsMarkingCodeCheckInLocalTSPIoT));
            }
        }
        public bool IsMarkingCheckSuccesseful { get => isMarkingCheckSuccesseful; set { isMarkingCheckSuccesseful = value; RaisePropertyChanged(nameof(IsMarkingCheckSuccesseful)); } }

        public bool IsCanBeSold { get => isCanBeSold; set { isCanBeSold = value; RaisePropertyChanged(nameof(IsCanBeSold)); } }
        public bool IsCanBeReturn { get => isCanBeReturn; set { isCanBeReturn = value; RaisePropertyChanged(nameof(IsCanBeReturn)); } }
        public string MarkingCodeCheckReason { get => markingCodeCheckReason; set { markingCodeCheckReason = value; RaisePropertyChanged(nameof(MarkingCodeCheckReason)); } }
        public bool ShowDetailsLabel { get => showDetailsLabel; set { showDetailsLabel = value; RaisePropertyChanged(nameof(ShowDetailsLabel)); } }
        public OneOf<MarkingCheckResult, TSPIoTCheckResult> MarkingCheckResultDetails { get => markingCheckResultDetails; set { markingCheckResultDetails = value; RaisePropertyChanged(nameof(MarkingCheckResultDetails)); } }

        /// <summary>
        /// Clears every check result, the stored identification code, the envelope and the price
        /// before announcing the settings click. Setting ProductPrice to zero also publishes a
        /// price message if the price was non-zero.
        /// </summary>
        private void ShowSettings(object o)
        {
            error = null;

            IsMarkingCheckSuccesseful = false;
            ShowDetailsLabel = false;
            IsMarkingCodeCheckInLocalTSPIoT = false;

            MarkingCheckResultDetails = default;
            MarkingCodeCheckReason = string.Empty;

            cis = string.Empty;
            Base64MarkCode = string.Empty;
            ProductPrice = decimal.Zero;
            CurrentState = CheckMarkingCodeStateEnum.None;

            // This view model is itself subscribed to this message, so OnTraySettingsClickMessage
            // also runs for it.
            App.MessageHub.Publish(new TraySettingsClickMessage(this));
        }

        /// <summary>
        /// Does nothing when there is no envelope. A failed clipboard insert is reported by
        /// balloon, and a successful one is silent.
        /// </summary>
        private void Copy(object o)
        {
            if (string.IsNullOrEmpty(Base64MarkCode))
                return;

            if (!ClipboardHelper.Insert(Base64MarkCode, App.Settings.ClipboardActionMode))
            {
                App.MessageHub.Publish(new TrayShowBalloonMessage(this, "Не удалось скопировать в буфер обмена"));
            }
        }

        /// <summary>
        /// An error takes priority, so after a failed request the details view shows the exception
        /// rather than an empty default result.
        /// </summary>
        private void ShowDetails(object o)
        {
            if (error != null)
            {
                App.MessageHub.Publish(new OpenDetailsMessage(this, error));
                return;
            }

            App.MessageHub.Publish(new OpenDetailsMessage(this, MarkingCheckResultDetails));
        }

        private void ShowAuthorization(object o)
        {
            App.MessageHub.Publish(new OpenAuthorizationMessage(this, AuthStep.ShopAuth));
        }

        /// <summary>
        /// Shared path for sell and return: the caller builds the request message, and it is
        /// published only when an identification code is present. Otherwise a modal error box asks
        /// the user to scan again.
        /// </summary>
        private void SellOrReturnMakingCodeInLocalTSPIoT<T>(T message)
            where T : TinyMessenger.TinyMessageBase
        {
            if (string.IsNullOrEmpty(Base64MarkCode) && App.Settings.TypeMarkingCodeVerification != TypeMarkingCodeVerificationEnum.LocalTSPIoT)
                return;

            if (string.IsNullOrEmpty(cis))
            {
                MessageBox.Show("КИЗ (контрольный идентификационный знак) не распознан. Попробуйте отсканировать маркировку снова.",
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            App.MessageHub.Publish(message);
        }

        /// <summary>
        /// The message captures cis at construction, so it carries whatever code was stored by the
        /// last IdentificationCodeFromMakingCode message.
        /// </summary>
        private void SellMakingCodeInLocalTSPIoT(object o)
        {
            SellOrReturnMakingCodeInLocalTSPIoT(new SellMakingCodeInLocalTSPIoTMessage(this, cis));
        }

        private void ReturnMakingCodeInLocalTSPIoT(object o)
        {
            SellOrReturnMakingCodeInLocalTSPIoT(new ReturnMakingCodeInLocalTSPIoTMessage(this, cis));
        }

        /// <summary>
        /// Serialises the field dictionary to JSON and passes that text to Base64Converter.Convert.
        /// A code-only call produces an object with the single key "code".
        /// </summary>
        private string CreateBase64MarkEnvelope(Dictionary<string, object> fields)
        {
            return Base64Converter.Convert(JsonConvert.SerializeObject(fields));
        }

        /// <summary>
        /// Treats the call as successful when the result is non-null and its first entry reports
        /// Success. It shows the matching text both as a tray balloon and as a modal box, and
        /// returns that outcome for the caller's flags.
        /// </summary>
        private bool SellReturnMekingCodeInLocalTSPIoTResultVerification(TSPIoTSellOrReturnResult result, string msgInfo, string msgError)
        {
            if (result != null && result.Results[0].Success)
            {
                App.MessageHub.Publish(new TrayShowBalloonMessage(this, msgInfo));

                MessageBox.Show(msgInfo,
                   "Информация",
                   MessageBoxButton.OK,
                   MessageBoxImage.Information);
                return true;
            }
            else
            {
                App.MessageHub.Publish(new TrayShowBalloonMessage(this, msgError));

                MessageBox.Show(msgError,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// After a successful sale the item can be returned but not sold again; after a failure it
        /// stays sellable and is not returnable.
        /// </summary>
        private void SellMakingCodeInLocalTSPIoTResult(SellMakingCodeInLocalTSPIoTResultMessage message)
        {
            string msgInfo = "Запрос на регистрацию факта продажи товаров в локальном ТС ПИоТ прошел успешно";
            string msgError = "Ошибка в запросе на регистрацию факта продажи товаров в локальном ТС ПИоТ.";
            bool isSoldSuccessful = SellReturnMekingCodeInLocalTSPIoTResultVerification(message.Result, msgInfo, msgError);

            IsCanBeSold = !isSoldSuccessful;
            IsCanBeReturn = !IsCanBeSold;
        }

        /// <summary>
        /// The reverse of the sale case: a successful return makes the item sellable again and not
        /// returnable, while a failed return leaves it returnable.
        /// </summary>
        private void ReturnMakingCodeInLocalTSPIoTResult(ReturnMakingCodeInLocalTSPIoTResultMessage message)
        {
            string msgInfo = "Запрос на регистрацию факта возврата товаров в локальном ТС ПИоТ прошел успешно";
            string msgError = "Ошибка в запросе на регистрацию факта возврата товаров в локальном ТС ПИоТ.";
            bool isReturnSuccessful = SellReturnMekingCodeInLocalTSPIoTResultVerification(message.Result, msgInfo, msgError);

            
            IsCanBeSold = isReturnSuccessful;
            IsCanBeReturn = !IsCanBeSold;
        }

        /// <summary>
        /// Stored for later sell or return requests; only ShowSettings clears it again.
        /// </summary>
        private void GetCISFromMakingCode(IdentificationCodeFromMakingCode message)
        {
            cis = message.Cis;
        }

        /// <summary>
        /// Every flag is reset before branching so nothing from the previous scan survives into the
        /// new result.
        /// </summary>
        private void OnSyririoKassaMarkingCheckApiResponseMessage(SyririoKassaMarkingCheckApiResponseMessage message)
        {
            error = null;

            IsMarkingCheckSuccesseful = false;
            IsMarkingCodeCheckInLocalTSPIoT = false;
            ShowDetailsLabel = false;
            isCopyBlocked = false;

            IsCanBeSold = false;
            IsCanBeReturn = false;

            MarkingCheckResultDetails = default;
            MarkingCodeCheckReason = string.Empty;

            // A code-only envelope is set first so the error branches below still have a value;
            // emergency mode copies and sends exactly this one.
            Base64MarkCode = CreateBase64MarkEnvelope(new Dictionary<string, object>{
                { "code", message.MarkingCodeBase64 }
            });

            IsMarkingCheckRequestSuccesseful = message.IsSuccess;

            // The request reached the service; from here IsValid decides whether the code is
            // blocked or sellable.
            if (IsMarkingCheckRequestSuccesseful)
            {
                ShowDetailsLabel = true;
                IsMarkingCodeCheckInLocalTSPIoT = true;
                IsMarkingCheckSuccesseful = message.IsValid;

                MarkingCheckResultDetails = message.Result;

                // Blocked code: the reason is shown and copying is blocked. The receiver gets a
                // null envelope together with the reason text.
                if (!IsMarkingCheckSuccesseful)
                {
                    MarkingCodeCheckReason = message.Reason;
                    isCopyBlocked = true;
                    IsCanBeSold = message.IsCanBeSold;
                    IsCanBeReturn = !IsCanBeSold;

                    App.MessageHub.Publish(new TrayShowBalloonMessage(this, $"Товар заблокирован:\r\n{MarkingCodeCheckReason}"));
                    App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, null, $"Товар заблокирован: {MarkingCodeCheckReason}"));

                    return;
                }

                isCopyBlocked = false;
                MarkingCodeCheckReason = string.Empty;

                IsCanBeSold = message.IsCanBeSold;
                IsCanBeReturn = !IsCanBeSold;

                // A valid code gets a richer envelope with the request id and timestamp, replacing
                // the code-only one.
                var fields = new Dictionary<string, object>
                {
                    {"code", message.MarkingCodeBase64 },
                    {"reqId", message.ReqId },
                    {"reqTimestamp", message.ReqTimestamp }
                };

                // Version and inst are added only in LocalTSPIoT mode and only when present, so
                // the other mode's envelope never has those keys.
                if (App.Settings.TypeMarkingCodeVerification == TypeMarkingCodeVerificationEnum.LocalTSPIoT)
                {
                    if (message.Version != null)
                        fields.Add("version", message.Version);

                    if (message.Inst != null)
                        fields.Add("inst", message.Inst);
                }

                Base64MarkCode = CreateBase64MarkEnvelope(fields);

                App.MessageHub.Publish(new TrayShowBalloonMessage(this, "Проверка пройдена, можно продавать товар"));
                // The receiver gets the full envelope with no error, and it is also placed on the
                // clipboard.
                App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, Base64MarkCode, null));
                ClipboardHelper.Insert(Base64MarkCode, App.Settings.ClipboardActionMode);
            
                return;
            }

            // Checked before the general API exception: it can be assigned to error, so it is a
            // SyririoKassaApiException too, and testing the general type first would swallow it.
            // In emergency mode the item is still treated as sellable.
            if (message.Error is TSPIoTEmergencyModeException toeex)
            {
                isCopyBlocked = false;
                
                error = toeex;
                
                ShowDetailsLabel = true;
                IsMarkingCodeCheckInLocalTSPIoT = true;
                MarkingCodeCheckReason = error.Title;

                IsCanBeSold = true;
                IsCanBeReturn = !IsCanBeSold;

                ClipboardHelper.Insert(Base64MarkCode, App.Settings.ClipboardActionMode);
                App.MessageHub.Publish(new TrayShowBalloonMessage(this, $"{error.Title}\r\n{error.Desctiption}"));
                App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, Base64MarkCode, error.Desctiption));

                return;
            }

            // Any other API exception blocks copying and keeps the exception for the details view;
            // the receiver gets no envelope.
            if (message.Error is SyririoKassaApiException syririoKassaException)
            {
                isCopyBlocked = true;

                error = syririoKassaException;
                ShowDetailsLabel = true;
                MarkingCodeCheckReason = error.Title;

                App.MessageHub.Publish(new TrayShowBalloonMessage(this, $"{error.Title}\r\n{error.Desctiption}"));
                App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, null, error.Desctiption));

                return;
            }

            // Fallback for non-API errors: no details are available, so the label is hidden and
            // the exception's own message becomes the reason.
            isCopyBlocked = true;
            error = null;
            ShowDetailsLabel = false;

            MarkingCodeCheckReason = message.Error.Message;

            App.MessageHub.Publish(new TrayShowBalloonMessage(this, $"Не удалось проверить маркировку:\r\n{MarkingCodeCheckReason}"));
            App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, null, message.Error.Message));
        }
    }
}
