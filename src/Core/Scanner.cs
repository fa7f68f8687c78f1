/*
 * Core of the application. The constructor subscribes to hub messages and may show the
 * authorization dialog. Each closed window makes InitCore rebuild the API client, the optional
 * local TS PIoT client, the optional HTTP marking-code receiver and the COM scanner. Scanned text
 * arrives as ComDeviceRecievedMessage, and OnComDeviceMessage routes it to the verification chosen
 * in settings, publishing state changes around the check. DisposeResources tears these parts down
 * before each rebuild and before the settings window opens, so new settings take effect only when
 * a window closes.
 */
using System;
using System.Net.Http;
using System.Windows;
using ElriZa.Core.Com;
using ElriZa.Core.Enum;
using ElriZa.DTO;
using ElriZa.Helpers;
using ElriZa.Messages;
using ElriZa.Properties;
using ElriZa.ViewModels;
using ElriZa.Views;
using NLog;
using OneOf;

namespace ElriZa.Core
{
    public class Scanner
    {
        private SettingsView settingsView;
        private AuthorizationView authorizationView;
        private MainView mainView;
        private ComDevice scanner;
        private DetailsView detailsView;
        private HttpClient httpClient;
        private SyririoKassaApi apiClient;
        private MarkingCodeReceiver markingCodeReceiver;
        private SyririoKassaLocalTSPIoT localTSPIoT;

        /// <summary>
        /// Dispatcher of the thread that built this object; check responses and tray clicks are
        /// marshalled onto it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher uiDispatcher;
        /// <summary>
        /// Last price from GetProductPriceMessage, passed to every check. It stays 0 until such a
        /// message arrives.
        /// </summary>
        private decimal ProductPrice;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Scanner()
        {
            Logger.Info("Приложение запущено. Версия " + AppVersion.GetVersion());

            uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            #region Подписки на сообщения
            App.MessageHub.Subscribe<ViewCloseMessage>(OnWindowClose);
            App.MessageHub.Subscribe<AppShowUpdateViewMessage>(ShowUpdateWindow);
            App.MessageHub.Subscribe<TraySettingsClickMessage>(OnTraySettingsClick);
            App.MessageHub.Subscribe<OpenAuthorizationMessage>(ShowAuthorizationWindow);
            App.MessageHub.Subscribe<AppExitMessage>(OnAppClose);
            App.MessageHub.Subscribe<ComDeviceRecievedMessage>(OnComDeviceMessage);
            App.MessageHub.Subscribe<SyririoKassaMarkingCheckApiResponseMessage>((SyririoKassaMarkingCheckApiResponseMessage message) =>
            {
                // Invoke waits for the UI thread. This is needed because check responses can be
                // published from worker threads, such as the task inside SyririoKassaLocalTSPIoT.
                uiDispatcher.Invoke(new Action(() => OnCheckCodeMessage(message)));
            });
            App.MessageHub.Subscribe<OpenDetailsMessage>(OnDetailsMessage);
            App.MessageHub.Subscribe<GetProductPriceMessage>((GetProductPriceMessage message) =>
            {
                ProductPrice = message.Price;
            });

            App.MessageHub.Subscribe<SellMakingCodeInLocalTSPIoTMessage>(SellMakingCodeInLocalTSPIoT);

            App.MessageHub.Subscribe<ReturnMakingCodeInLocalTSPIoTMessage>(ReturnMakingCodeInLocalTSPIoT);
            #endregion

            // Created but not shown here; OnWindowClose shows it when a window closes.
            mainView = new MainView();
            httpClient = new HttpClient();
            // A shop that is not authorized opens the ShopAuth step; an authorized shop without a
            // current cashier opens CashierAuth. ShowDialog blocks the constructor until that
            // window closes.
            if (App.Settings.IsAuthorized == false || App.CurrentCashier is null)
            {
                ShowAuthorizationWindow(App.Settings.IsAuthorized ? AuthStep.CashierAuth : AuthStep.ShopAuth);
            }
        }

        /// <summary>
        /// Очистка ресурсов
        /// </summary>
        private void DisposeResources()
        {
            // The receiver and scanner are stopped before their references are dropped. The
            // scanner's Close also stops the poll timer and publishes unavailability.
            markingCodeReceiver?.Stop();

            scanner?.Close();

            apiClient = null;
            localTSPIoT = null;
            scanner = null;
            markingCodeReceiver = null;
        }

        /// <summary>
        /// Инициализация клиентов, HTTP-сервера и сканера
        /// </summary>
        private void InitCore()
        {
            // Releases the previous COM port and receiver first, so the same port can be opened
            // again with the new settings.
            DisposeResources();

            apiClient = new SyririoKassaApi(httpClient, App.Settings.ShopId, App.Settings.ShopSecret);

            // The local client exists only in LocalTSPIoT mode; in every other mode localTSPIoT
            // stays null.
            if (App.Settings.TypeMarkingCodeVerification == TypeMarkingCodeVerificationEnum.LocalTSPIoT)
            {
                localTSPIoT = new SyririoKassaLocalTSPIoT(App.Settings.TSPIoTIpAddress, App.Settings.TSPIoTPort);
            }

            // ВЕБ-СЕРВЕР ПИоТ ККТ: Драйвер сканирования маркировки (ИС)
            if (App.Settings.MarkingCodeReceiverIsRunning == true)
            {
                try
                {
                    markingCodeReceiver = new MarkingCodeReceiver(App.Settings.MarkingCodeReceiverPort);
                    markingCodeReceiver.SubscribeToHub();
                    markingCodeReceiver.Start();
                }
                catch (Exception ex)
                {
                    // A receiver that fails to start is reported and dropped, and the rest of
                    // InitCore still runs.
                    MessageBox.Show("Произошла ошибка при запуске HTTP-сервер:\n" + ex.Message, "Критическая ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    markingCodeReceiver = null;
                    Logger.Error(ex, "Неизвестная ошибка при инициализации HTTP-сервер.");
                }
            }

            // Without a configured device no scanner is created, but the API client and receiver
            // built above stay active.
            if (App.Settings.IsConfigured == false)
            {
                return;
            }

            // The terminating character is stored in settings as hex text and converted here into
            // the line ending that ComDevice reads up to.
            scanner = new ComDevice(App.Settings.ComDevicePort, App.Settings.ComDeviceBaudRate, App.Settings.ComDeviceParity, App.Settings.ComDeviceStopBit, App.Settings.ComDeviceDataBit, HexadecimalEncoding.FromHexString(App.Settings.ComDeviceTerminatingChar));
        }

        /// <summary>
        /// Обработка события получения данных из сканера
        /// </summary>
        private void OnComDeviceMessage(ComDeviceRecievedMessage message)
        {
            // Scans are ignored while the settings window is open.
            if (settingsView != null)
            {
                return;
            }

            // Each scan first clears the clipboard, resets the check state to None and publishes
            // the identification sign taken from the raw text.
            ClipboardHelper.Clear();
            App.MessageHub.Publish(new AppStateChangeMessage(this, CheckMarkingCodeStateEnum.None));
            var identificationCode = MakingCodeHelper.GetControlIdentificationSignFromMakingCode(message.Recieved);
            App.MessageHub.Publish(new IdentificationCodeFromMakingCode(this, identificationCode));

            // Text that is not a DataMatrix marking code is passed on unverified, with false and
            // its Base64 form, and no check runs.
            if (MakingCodeHelper.IsDataMatrixMarkingCode(message.Recieved) == false)
            {
                var barCode = message.Recieved;
                Logger.Info("Unknown barcode: " + barCode);
                App.MessageHub.Publish(new ReturnMakingCodeWithoutVerification(this, barCode, false));
                App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, Base64Converter.Convert(barCode), null));
                return;
            }

            var markingCodeBase64 = Base64Converter.Convert(message.Recieved);

            App.MessageHub.Publish(new ReturnMarkingCodeBase64(this, markingCodeBase64));

            switch (App.Settings.TypeMarkingCodeVerification)
            {
                case TypeMarkingCodeVerificationEnum.LocalTSPIoT:
                    App.MessageHub.Publish(new AppStateChangeMessage(this, CheckMarkingCodeStateEnum.Loading));
                    // Blocks this thread until the local request finishes. A null result means the
                    // local client has already published the error, so no explanation is
                    // requested.
                    var result = localTSPIoT.CheckMarkingCodeInLocalTSPIoT(markingCodeBase64);

                    if (result != null)
                    {
                        apiClient.GetTSPIoTResponseExplain(markingCodeBase64, result, ProductPrice);
                    }
                    break;

                case TypeMarkingCodeVerificationEnum.CloudTSPIoT:
                    App.MessageHub.Publish(new AppStateChangeMessage(this, CheckMarkingCodeStateEnum.Loading));
                    apiClient.CheckMarkingCodeInCloudTSPIoT(markingCodeBase64, ProductPrice);
                    break;

                case TypeMarkingCodeVerificationEnum.CheckingForPermissiveRegime:
                    App.MessageHub.Publish(new AppStateChangeMessage(this, CheckMarkingCodeStateEnum.Loading));
                    apiClient.CheckMarkingCodeUsingGISMTToken(markingCodeBase64, ProductPrice);
                    break;


                default:
                    // Without verification the Base64 code is wrapped in JSON; for example, QUJD
                    // becomes {"code": "QUJD"}.
                    var jsonMarkingCode = "{\"code\": \"" + markingCodeBase64 + "\"}";
                    Logger.Info("Marking code object: " + jsonMarkingCode);
                    try
                    {
                        // Only a SyririoKassaApiException from this call is caught. It is
                        // published as a check response message and a receiver response message,
                        // and the unverified result messages below are skipped.
                        apiClient.IsActiveScannerServiceTariff();
                    }
                    catch (SyririoKassaApiException ex)
                    {
                        App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, ex, jsonMarkingCode));
                        App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, null, jsonMarkingCode));
                        break;
                    }
                    App.MessageHub.Publish(new ReturnMakingCodeWithoutVerification(this, jsonMarkingCode, true));
                    App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, jsonMarkingCode, null));

                    break;
            }
        }

        /// <summary>
        /// Обработка события закрытия окна
        /// </summary>
        private void OnWindowClose(ViewCloseMessage message)
        {
            // Закрыть окно авторизации. Окно, закрытое крестиком, уже закрывается само; иначе его
            // закрытие снова пришлёт это сообщение, и ядро настроится по нему
            if (message.WindowType.Equals(typeof(AuthorizationView)) && authorizationView != null)
            {
                // The field is cleared before closing, so the ViewCloseMessage raised by that
                // close passes this block and reaches InitCore.
                var view = authorizationView;
                authorizationView = null;
                if (message.Sender != view)
                {
                    view.Close();
                    // Returning here keeps InitCore from running twice for one close.
                    return;
                }
            }

            // Закрыть окно настроек
            if (message.WindowType.Equals(typeof(SettingsView)))
            {
                settingsView = null;
            }

            // Every ViewCloseMessage that reaches this point rebuilds the core from the current
            // settings, not only messages for the settings and authorization windows.
            InitCore();
            if (!mainView.IsVisible)
            {
                mainView.Show();
            }
        }

        /// <summary>
        /// Обработка сообщения об проверке маркировки товара
        /// </summary>
        private void OnCheckCodeMessage(SyririoKassaMarkingCheckApiResponseMessage message)
        {
            // Marks the check Finished for every response, successful or not.
            App.MessageHub.Publish(new AppStateChangeMessage(this, CheckMarkingCodeStateEnum.Finished));
        }

        /// <summary>
        /// Обработка сообщения о открытии окна с деталями проверки маркировки товара
        /// </summary>
        private void OnDetailsMessage(OpenDetailsMessage message)
        {
            detailsView = new DetailsView();

            var isSuccess = false;
            // Success means whichever of the first two OneOf cases is held is non-null; otherwise
            // the window shows message.Error.
            if (message.Data.IsT0)
            {
                isSuccess = message.Data.AsT0 != null;
            }
            else if (message.Data.IsT1)
            {
                isSuccess = message.Data.AsT1 != null;
            }

            if (isSuccess == true)
            {
                detailsView.DataContext = new DetailsViewModel
                {
                    MarkingCodeCheckResult = message.Data
                };
            }
            else
            {
                detailsView.DataContext = new DetailsViewModel
                {
                    Error = message.Error
                };
            }
            // Show is not modal, so each message opens another details window.
            detailsView.Show();
        }

        /// <summary>
        /// Открыть окно настроек
        /// </summary>
        private void ShowSettingWindow()
        {
            // Allows only one settings window at a time; OnWindowClose resets the field.
            if (settingsView != null)
            {
                return;
            }

            settingsView = new SettingsView();
            // ShowDialog blocks until the window closes.
            settingsView.ShowDialog();
        }

        /// <summary>
        /// Открыть окно авторизации
        /// </summary>
        private void ShowAuthorizationWindow(AuthStep step = AuthStep.ShopAuth)
        {
            // Prevents a second authorization dialog; OnWindowClose clears the field.
            if (authorizationView != null)
            {
                return;
            }

            authorizationView = new AuthorizationView
            {
                DataContext = new AuthorizationViewModel(step)
            };
            authorizationView.ShowDialog();
        }

        /// <summary>
        /// Открыть окно авторизации
        /// </summary>
        private void ShowAuthorizationWindow(OpenAuthorizationMessage message)
        {
            ShowAuthorizationWindow(message.Step);
        }

        /// <summary>
        /// Нажатие на кнопку "настройки" в трее
        /// </summary>
        private void OnTraySettingsClick(TraySettingsClickMessage message)
        {
            // если уже открыто окно авторизации - то ничего не делать
            if (authorizationView != null)
            {
                return;
            }

            // BeginInvoke queues the work on the UI thread without waiting. Resources are disposed
            // before the dialog opens, so the scanner and receiver stay stopped while settings are
            // edited.
            uiDispatcher.BeginInvoke(new Action(() =>
            {
                DisposeResources();
                ShowSettingWindow();
            }));
        }

        /// <summary>
        /// Обработка события закрытия приложения
        /// </summary>
        private void OnAppClose(AppExitMessage message)
        {
            // Only logs; no resources are disposed here.
            Logger.Info("Приложение закрыто.");
        }

        /// <summary>
        /// Открытие окна обновления
        /// </summary>
        private void ShowUpdateWindow(AppShowUpdateViewMessage message)
        {
            var window = new UpdateInfoView
            {
                DataContext = new UpdateInfoViewModel(message.UpdateVersion, message.Changelog)
            };
            // Modal, so it blocks until the update window closes.
            window.ShowDialog();
        }

        /// <summary>
        /// ТСПИОТ: продажа товара
        /// </summary>
        private void SellMakingCodeInLocalTSPIoT(SellMakingCodeInLocalTSPIoTMessage message)
        {
            // Runs the local sale synchronously. The published result is null when the request
            // failed.
            var result = localTSPIoT.SellMakingCodeInLocalTSPIoT(message.Cis);

            App.MessageHub.Publish(new SellMakingCodeInLocalTSPIoTResultMessage(this, result));
        }

        /// <summary>
        /// ТСПИОТ: возврат товара
        /// </summary>
        private void ReturnMakingCodeInLocalTSPIoT(ReturnMakingCodeInLocalTSPIoTMessage message)
        {
            // Runs the local return synchronously. The published result is null when the request
            // failed.
            var result = localTSPIoT.ReturnMakingCodeInLocalTSPIoT(message.Cis);

            App.MessageHub.Publish(new ReturnMakingCodeInLocalTSPIoTResultMessage(this, result));
        }
    }
}
