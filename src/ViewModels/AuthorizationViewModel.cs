/*
 * Drives a two-step sign-in: the shop credentials are checked first by fetching the cashier list
 * through SyririoKassaApi, and then a cashier picked from that list logs in with a password. Each
 * bindable property raises change notifications and asks WPF to re-query command availability, so
 * the two commands turn on and off as fields are filled and while a request is loading. Shop
 * values read at construction are kept as originals so that only changed settings get saved. A
 * successful cashier login replaces App.CurrentCashier and publishes messages that announce the
 * user change and close the view.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Input;
using ElriZa.Core;
using ElriZa.Core.Enum;
using ElriZa.DTO;
using ElriZa.Libs;
using ElriZa.Messages;
using ElriZa.Views;

namespace ElriZa.ViewModels
{
    public class AuthorizationViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the value read from settings at construction; ShopAuth compares the current field
        /// against it to decide whether settings must be saved.
        /// </summary>
        private string shopIdOriginal;
        private string shopId;
        public string ShopId {
            get {
                return shopId;
            }
            set {
                shopId = value;
                RaisePropertyChanged(nameof(ShopId));
                // Every setter here calls this so that the CanExecute of ShopAuthCommand and
                // CashierAuthCommand is checked again after the value changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        
        private string shopSecretOriginal;
        private string shopSecret;
        public string ShopSecret {
            get {
                return shopSecret;
            }
            set {
                shopSecret = value;
                RaisePropertyChanged(nameof(ShopSecret));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string userPasswordOriginal;
        private string userPassword;
        public string UserPassword {
            get {
                return userPassword;
            }
            set {
                userPassword = value;
                RaisePropertyChanged(nameof(UserPassword));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private int? userIdOriginal;
        private int? userId;
        public int? UserId {
            get {
                return userId;
            }
            set {
                userId = value;
                RaisePropertyChanged(nameof(UserId));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Derived from currentStep, so the CurrentStep setter raises the notification for it.
        /// </summary>
        public string StepName => currentStep.ToText();

        private bool isShopAuthStep = true;

        /// <summary>
        /// Текущая стадия авторизации является авторизацией для кассы
        /// </summary>
        public bool IsShopAuthStep {
            get {
                return isShopAuthStep;
            }
            set {
                isShopAuthStep = value;
                RaisePropertyChanged(nameof(IsShopAuthStep));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool isCashierAuthStep;
        
        /// <summary>
        /// Текущая стадия авторизации является авторизацией для кассира
        /// </summary>
        public bool IsCashierAuthStep {
            get {
                return isCashierAuthStep;
            }
            set {
                isCashierAuthStep = value;
                RaisePropertyChanged(nameof(IsCashierAuthStep));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private Cashier selectedCashier;
        public Cashier SelectedCashier {
            get {
                return selectedCashier;
            }
            set {
                selectedCashier = value;
                RaisePropertyChanged(nameof(SelectedCashier));
                CommandManager.InvalidateRequerySuggested();

                // Copies the chosen cashier's id into UserId so CashierAuth can read UserId.Value;
                // a null selection leaves the previous id in place.
                if(selectedCashier != null) {
					userId = selectedCashier.Id;
				}
            }
        }

        private ObservableCollection<Cashier> cashiers;
        public ObservableCollection<Cashier> Cashiers {
            get {
                return cashiers;
            }
            set {
                cashiers = value;
                RaisePropertyChanged(nameof(Cashiers));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private AuthStep currentStep;
        public AuthStep CurrentStep {
            get {
                return currentStep;
            }
            set {
                currentStep = value;
                // For the two known steps exactly one flag ends up true; any other step value
                // clears both.
                IsShopAuthStep = value == AuthStep.ShopAuth;
                IsCashierAuthStep = value == AuthStep.CashierAuth;
                RaisePropertyChanged(nameof(StepName));
            }
        }

        private bool isLoading;
        public bool IsLoading {
            get {
                return isLoading;
            }
            set {
                isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string errorMessage;
        public string ErrorMessage {
            get {
                return errorMessage;
            }
            set {
                errorMessage = value;
                RaisePropertyChanged(nameof(ErrorMessage));
                // ShowError is derived from errorMessage, so it has to be notified along with it.
                RaisePropertyChanged(nameof(ShowError));
                CommandManager.InvalidateRequerySuggested();
            }
        }
        
        public ICommand ShopAuthCommand { get; }
        public ICommand CashierAuthCommand { get; }

        private SyririoKassaApi apiClient;
        /// <summary>
        /// One HttpClient per view model, passed to each SyririoKassaApi that InitApiClient
        /// creates.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        public AuthorizationViewModel(AuthStep step = AuthStep.ShopAuth)
        {
            // Each line assigns through the property and records the original in one step; with no
            // current cashier, UserPassword and UserId start as null.
            ShopId = this.shopIdOriginal = App.Settings.ShopId;
            ShopSecret = this.shopSecretOriginal = App.Settings.ShopSecret;
            UserPassword = this.userPasswordOriginal = App.CurrentCashier?.Password;
            UserId = this.userIdOriginal = App.CurrentCashier?.Id;
            cashiers = new ObservableCollection<Cashier>();

            // The shop step needs both credentials to be non-empty. The cashier step needs a
            // loaded list, a selection and a password. Neither command runs while IsLoading is
            // true.
            ShopAuthCommand = new RelayCommand(
                ShopAuth,
                doable => !IsLoading && !string.IsNullOrEmpty(ShopSecret) && !string.IsNullOrEmpty(ShopId)
            );
            CashierAuthCommand = new RelayCommand(
                CashierAuth,
                doable => !IsLoading && Cashiers.Count > 0 && SelectedCashier != null && !string.IsNullOrEmpty(UserPassword)
            );

            // The step is set before the cashiers are loaded so the step flags are correct even if
            // the fetch below fails.
            CurrentStep = step;

            // Opening directly at the cashier step uses the stored shop credentials to fetch the
            // list. On an API error the message is shown and the list stays empty, which keeps
            // CashierAuthCommand disabled.
            if(step == AuthStep.CashierAuth) {

                InitApiClient();

                CashiersResult cashiersResult;

                try {
                    cashiersResult = apiClient.GetCashiers();
                } catch(SyririoKassaApiException e) {
                    ErrorMessage = e.Desctiption;
                    return;
                }

                foreach(Cashier c in cashiersResult.Cashiers) {
                    Cashiers.Add(c);
                }
            }
        }

        /// <summary>
        /// Попытка входа (авторизации) для кассы
        /// </summary>
        private void ShopAuth(object o)
        {
            // The previous error is cleared first; IsLoading disables both commands for the length
            // of the request.
            ErrorMessage = string.Empty;
            IsLoading = true;
            InitApiClient();

            CashiersResult result = null;
            try {
                result = apiClient.GetCashiers();
            } catch(SyririoKassaApiException e) {
                // Dropping the client makes the next attempt build a new one from the ShopId and
                // ShopSecret then in the fields.
                apiClient = null;
                IsLoading = false;
                ErrorMessage = e.Desctiption;
                return;
            }

            // Only values that differ from those loaded at construction are written back, and
            // SaveChanges runs at most once. For example, a changed ShopId with an unchanged
            // secret assigns only ShopId and then saves.
            bool needToStoreNewSettings = false;

            if(ShopId != shopIdOriginal) {
                needToStoreNewSettings = true;
                App.Settings.ShopId = ShopId;
            }

            if(ShopSecret != shopSecretOriginal) {
                needToStoreNewSettings = true;
                App.Settings.ShopSecret = ShopSecret;
            }
            if(needToStoreNewSettings) {
                App.Settings.SaveChanges();
            }

            // The list is cleared first so a repeated shop login does not duplicate cashiers.
            Cashiers.Clear();
            foreach(Cashier c in result.Cashiers) {
                Cashiers.Add(c);
            }

            CurrentStep = AuthStep.CashierAuth;
            IsLoading = false;
        }

        /// <summary>
        /// Попытка входа (авторизации) для кассира
        /// </summary>
        private void CashierAuth(object o)
        {
            ErrorMessage = string.Empty;
            IsLoading = true;

            try {
                // Uses the client kept from the shop step or the constructor. UserId has a value
                // because the command requires a selected cashier, and that setter copies its id.
                apiClient.CashierLogin(UserId.Value, UserPassword);
            } catch(SyririoKassaApiException e) {
                IsLoading = false;
                ErrorMessage = e.Desctiption;
                return;
            }

            IsLoading = false;

            // The session cashier is replaced only after a successful login. The password is
            // stored so that a later AuthorizationViewModel can prefill it.
            App.CurrentCashier = new CashierWithPassword {
                Id = UserId.Value,
                Name = SelectedCashier.Name,
                Password = UserPassword
            };
            
            // Subscribers learn of the new cashier before the authorization view is asked to
            // close.
            App.MessageHub.Publish(new UserChangeMessage(this));
            App.MessageHub.Publish(new ViewCloseMessage(this, typeof(AuthorizationView)));
        }

        private void InitApiClient()
        {
            // An existing client is kept until ShopAuth drops it after a failure.
            if(apiClient != null) { return; }

            apiClient = new SyririoKassaApi(this.httpClient, ShopId, ShopSecret);
        }

        public bool ShowError => !string.IsNullOrEmpty(this.errorMessage);
    }
}
