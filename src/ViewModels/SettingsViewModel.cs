/*
 * Backs a WPF settings screen. Each stored option is loaded from App.Settings into a bindable
 * property, and a second "Original" copy is kept for it. SaveSettings writes back only options
 * whose current value differs from that copy, then calls SaveChanges. Changing a serial-port
 * parameter closes any test connection, while turning IsTestingMode on opens one through
 * ComDeviceTestMode and subscribes to the message hub, so OnComMessage can check the scanned test
 * mark and learn the line ending. Validation flags and CanSaveSettings depend on the verification
 * mode and the receiver toggle, and results appear in a notifier panel that hides itself after
 * four seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ElriZa.Core;
using ElriZa.Core.Com;
using ElriZa.Core.Enum;
using ElriZa.Helpers;
using ElriZa.Libs;
using ElriZa.Messages;
using TinyMessenger;

namespace ElriZa.ViewModels
{
    /// <summary>
    /// Each editable option follows one pattern: a backing field, a matching Original field holding
    /// the last loaded or saved value, and a property whose setter raises change notifications for
    /// itself and for any properties derived from it.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Keys are port names and values are display text; LoadSavedData adds an entry with an
        /// empty key as the "not selected" placeholder, which RefreshDevices, CanConnect and the
        /// load fallback rely on.
        /// </summary>
        public ObservableDictionary<String, String> ComPortDevicesList { get; set; }

        private KeyValuePair<string, string> selectedComPortDevice;
        /// <summary>
        /// Last loaded or saved selection; SaveSettings compares only its Key with the current
        /// selection's Key, since the display text is never stored.
        /// </summary>
        private KeyValuePair<string, string> selectedComPortDeviceOriginal;
        public KeyValuePair<string, string> SelectedComPortDevice
        {
            get => selectedComPortDevice;
            // A device change closes an open test connection and turns testing mode off; because
            // false is assigned, the IsTestingMode setter does not reconnect. CanConnect is
            // re-raised because it is derived from this key.
            set
            {
                selectedComPortDevice = value;
                DropComDeviceConnection();
                RaisePropertyChanged("SelectedComPortDevice");
                RaisePropertyChanged("CanConnect");
                IsTestingMode = false;
            }
        }

        public ObservableCollection<int> ComPortBaudRatesList { get; set; }
        private int selectedcomPortBaudRate;
        private int selectedcomPortBaudRateOriginal;
        public int SelectedComPortBaudRate
        {
            get => selectedcomPortBaudRate;
            // Every port-parameter setter closes the test connection first, so a later test opens
            // with whatever values are selected at that moment.
            set
            {
                DropComDeviceConnection();
                selectedcomPortBaudRate = value;
                RaisePropertyChanged("SelectedComPortBaudRate");
            }
        }

        /// <summary>
        /// The Parity key is what gets stored and passed to the test device; the string is only the
        /// label shown in the list.
        /// </summary>
        public ObservableDictionary<Parity, String> ComPortParitiesList { get; set; }
        private KeyValuePair<Parity, string> selectedcomPortParity;
        private KeyValuePair<Parity, string> selectedcomPortParityOriginal;
        public KeyValuePair<Parity, string> SelectedComPortParity
        {
            get => selectedcomPortParity;
            set
            {
                DropComDeviceConnection();
                selectedcomPortParity = value;
                RaisePropertyChanged("SelectedComPortParity");
            }
        }

        public ObservableCollection<int> ComPortDataBitsList { get; set; }
        private int selectedcomPortDataBit;
        private int selectedcomPortDataBitOriginal;
        public int SelectedComPortDataBit
        {
            get => selectedcomPortDataBit;
            set
            {
                DropComDeviceConnection();
                selectedcomPortDataBit = value;
                RaisePropertyChanged("SelectedComPortDataBit");
            }
        }

        public ObservableDictionary<StopBits, String> ComPortStopBitsList { get; set; }
        private KeyValuePair<StopBits, string> selectedComPortStopBit;
        private KeyValuePair<StopBits, string> selectedComPortStopBitOriginal;
        public KeyValuePair<StopBits, string> SelectedComPortStopBit
        {
            get => selectedComPortStopBit;
            set
            {
                DropComDeviceConnection();
                selectedComPortStopBit = value;
                RaisePropertyChanged("SelectedComPortStopBit");
            }
        }

        /// <summary>
        /// Not exposed as a property: it only changes in OnComMessage when a test scan carries the
        /// line-ending tag, and it reaches App.Settings through SaveSettings.
        /// </summary>
        private string comDeviceTerminatingCharOriginal;
        private string comDeviceTerminatingChar;
        private bool validateInGIS;
        private bool validateInGISOriginal;
        private bool validateInLocalTSPIoT;
        private bool validateInLocalTSPIoTOriginal;
        /// <summary>
        /// ShopId and ShopSecret are the credentials that CanSaveSettings requires while
        /// ValidateInGIS is on, and the stored copies are what LogOut clears.
        /// </summary>
        private String shopIdOriginal;
        private String shopId;
        private String shopSecretOriginal;
        private String shopSecret;

        public bool ValidateInGIS
        {
            get => validateInGIS;
            set
            {
                validateInGIS = value;
                RaisePropertyChanged("ValidateInGIS");
                // Asks WPF to re-query command availability, because CanSaveSettings reads this
                // flag to decide whether the credentials must be filled in.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool ValidateInLocalTSPIoT
        {
            get => validateInLocalTSPIoT;
            set
            {
                validateInLocalTSPIoT = value;
                RaisePropertyChanged("ValidateInLocalTSPIoT");
                // Both error flags return false whenever this is off, so they are re-raised to
                // clear or show the address and port errors.
                RaisePropertyChanged("TSPIoTIpAddressHasError");
                RaisePropertyChanged("TSPIoTPortHasError");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string ShopId
        {
            get => shopId;
            set
            {
                shopId = value;
                RaisePropertyChanged("ShopId");
                // Matters for saving only while ValidateInGIS is true; CanSaveSettings then
                // rejects a null, empty or whitespace value.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public string ShopSecret
        {
            get => shopSecret;
            set
            {
                shopSecret = value;
                RaisePropertyChanged("ShopSecret");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ObservableDictionary<TypeMarkingCodeVerificationEnum, String> TypeMarkingCodeVerificationList { get; set; }
        private KeyValuePair<TypeMarkingCodeVerificationEnum, string> selectedTypeMarkingCodeVerification;
        private KeyValuePair<TypeMarkingCodeVerificationEnum, string> selectedTypeMarkingCodeVerificationOriginal;
        public KeyValuePair<TypeMarkingCodeVerificationEnum, string> SelectedTypeMarkingCodeVerification
        {
            get => selectedTypeMarkingCodeVerification;
            set
            {
                selectedTypeMarkingCodeVerification = value;
                RaisePropertyChanged("SelectedTypeMarkingCodeVerification");
                // Derives both validation flags from the chosen mode. CheckingForPermissiveRegime
                // gives ValidateInGIS true and ValidateInLocalTSPIoT false, LocalTSPIoT gives the
                // reverse, and WithoutVerification or CloudTSPIoT sets both false. Each flag
                // setter raises its own notifications.
                ValidateInGIS = selectedTypeMarkingCodeVerification.Key == TypeMarkingCodeVerificationEnum.CheckingForPermissiveRegime;
                ValidateInLocalTSPIoT = selectedTypeMarkingCodeVerification.Key == TypeMarkingCodeVerificationEnum.LocalTSPIoT;
            }
        }

        private string tsPIoTIpAddress;
        private string tsPIoTIpAddressOriginal;
        public string TSPIoTIpAddress
        {
            get => tsPIoTIpAddress;
            set
            {
                // Kept as raw text so an invalid entry can be shown. TSPIoTIpAddressHasError and
                // CanSaveSettings check it with FieldValidator.IsFullValidIpv4.
                tsPIoTIpAddress = value;
                RaisePropertyChanged("TSPIoTIpAddress");
                RaisePropertyChanged("TSPIoTIpAddressHasError");
                CommandManager.InvalidateRequerySuggested();
            }
        }
        /// <summary>
        /// Edited as text, but stored as an int; SaveSettings converts it with
        /// FieldValidator.TryParsePort and skips the write when that fails.
        /// </summary>
        private string tsPIoTPort;
        private string tsPIoTPortOriginal;
        public string TSPIoTPort
        {
            get => tsPIoTPort;
            set
            {
                tsPIoTPort = value;
                RaisePropertyChanged("TSPIoTPort");
                RaisePropertyChanged("TSPIoTPortHasError");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ObservableDictionary<ClipboardActionModeEnum, String> ClipboardActionModeList { get; set; }
        private KeyValuePair<ClipboardActionModeEnum, string> selectedClipboardActionMode;
        private KeyValuePair<ClipboardActionModeEnum, string> selectedClipboardActionModeOriginal;
        public KeyValuePair<ClipboardActionModeEnum, string> SelectedClipboardActionMode
        {
            get => selectedClipboardActionMode;
            set
            {
                selectedClipboardActionMode = value;
                RaisePropertyChanged("SelectedClipboardActionMode");
            }
        }

        private bool markingCodeReceiverIsRunning;
        private bool markingCodeReceiverIsRunningOriginal;

        public bool MarkingCodeReceiverIsRunning
        {
            get => markingCodeReceiverIsRunning;
            set
            {
                // Re-raising MarkingCodeReceiverPortHasError matters because that flag is forced
                // to false while the receiver is off.
                markingCodeReceiverIsRunning = value;
                RaisePropertyChanged("MarkingCodeReceiverIsRunning");
                RaisePropertyChanged("MarkingCodeReceiverPortHasError");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string markingCodeReceiverPort;
        private string markingCodeReceiverPortOriginal;

        public string MarkingCodeReceiverPort
        {
            get => markingCodeReceiverPort;
            set
            {
                markingCodeReceiverPort = value;
                RaisePropertyChanged("MarkingCodeReceiverPort");
                RaisePropertyChanged("MarkingCodeReceiverPortHasError");
                // The URL is built from the port text, so it must be re-raised whenever the port
                // changes.
                RaisePropertyChanged("MarkingCodeReceiverURL");
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public string MarkingCodeReceiverURL
        {
            get
            {
                if (Int32.TryParse(markingCodeReceiverPort, out var port))
                {
                    return String.Format("http://localhost:{0}{1}", port, MarkingCodeReceiver.ABSOLUTEPATH);
                }
                else
                {
                    return "http://localhost:0/check/code";
                }
            }
        }

        public bool TSPIoTIpAddressHasError
        {
            get
            {
                // Errors are reported only while local TS PIoT verification is on; otherwise the
                // address text is ignored, even if it is empty.
                if (!ValidateInLocalTSPIoT) return false;
                return !FieldValidator.IsFullValidIpv4(tsPIoTIpAddress);
            }
        }

        public bool TSPIoTPortHasError
        {
            get
            {
                if (!ValidateInLocalTSPIoT) return false;
                return !FieldValidator.TryParsePort(tsPIoTPort, out _);
            }
        }

        public bool MarkingCodeReceiverPortHasError
        {
            get
            {
                // While the receiver is off, any port text, including an empty one, reports no
                // error.
                if (!MarkingCodeReceiverIsRunning) return false;
                return !FieldValidator.TryParsePort(markingCodeReceiverPort, out _);
            }
        }

        /// <summary>
        /// Recomputed on each read by calling Helpers.AppVersion.GetVersion.
        /// </summary>
        public String AppVersion
        {
            get => Helpers.AppVersion.GetVersion();
        }

        /// <summary>
        /// True once a real port is selected; the placeholder has an empty key and so gives false.
        /// </summary>
        public Boolean CanConnect => !string.IsNullOrEmpty(SelectedComPortDevice.Key);
        public RelayCommand SaveSettingsCommand { get; }
        public RelayCommand RefreshDevicesCommand { get; }
        public RelayCommand HideNotifierMessageCommand { get; }
        public RelayCommand LogOutCommand { get; }
        public RelayCommand CopyMarkingCodeReceiverURLCommand { get; }

        private bool isTestingMode;
        public bool IsTestingMode
        {
            get => isTestingMode;
            set
            {
                isTestingMode = value;
                // Only switching on has an effect here: ConnectToComPort drops any earlier
                // connection and opens a new one. Switching off does not close the device; that
                // happens through DropComDeviceConnection when a port parameter changes.
                if (isTestingMode)
                    ConnectToComPort();
                RaisePropertyChanged("IsTestingMode");
            }
        }



        private String notifierMessage;
        public String NotifierMessage
        {
            get => notifierMessage;
            set
            {
                notifierMessage = value;
                RaisePropertyChanged("NotifierMessage");
            }
        }

        private bool isNotifierPanelShown;
        public bool IsNotifierPanelShown
        {
            get => isNotifierPanelShown;
            set
            {
                isNotifierPanelShown = value;
                RaisePropertyChanged("IsNotifierPanelShown");
            }
        }

        /// <summary>
        /// Set together with NotifierMessage by ShowNotifierMessage, so the text and its error or
        /// success state always change as a pair.
        /// </summary>
        private bool isErrorMessage;
        public bool IsErrorMessage
        {
            get => isErrorMessage;
            set
            {
                isErrorMessage = value;
                RaisePropertyChanged("IsErrorMessage");
            }
        }


        /// <summary>
        /// The open test connection, or null when none is open. ConnectToComPort creates it, and
        /// DropComDeviceConnection closes it and sets it back to null.
        /// </summary>
        ComDeviceTestMode tmpComDevice;

        /// <summary>
        /// The barcode a test scan must produce, before the '|' separator, for OnComMessage to
        /// report success.
        /// </summary>
        const String testMarkData = "elriza-windows-testing-ffd-mark";
        /// <summary>
        /// The tokens are kept so that DropComDeviceConnection can unsubscribe exactly the handlers
        /// that ConnectToComPort registered.
        /// </summary>
        TinyMessenger.TinyMessageSubscriptionToken OnComMessageToken;
        TinyMessenger.TinyMessageSubscriptionToken OnComErrorMessageToken;

        /// <summary>
        /// Expression-bodied, so each read builds a new command. It can execute only while testing,
        /// and it leaves testing mode by assigning false, which does not reconnect.
        /// </summary>
        public ICommand HidePanelCommand => new RelayCommand((_) => IsTestingMode = false, (p) => IsTestingMode);

        #region INIT
        public SettingsViewModel()
        {
            // Commands are created first. LoadSavedData must run after the Fill methods, because
            // it looks up display text in the filled dictionaries by key.
            SaveSettingsCommand = new RelayCommand(SaveSettings, CanSaveSettings);
            RefreshDevicesCommand = new RelayCommand(RefreshDevices);
            HideNotifierMessageCommand = new RelayCommand(HideNotifyMessage);
            LogOutCommand = new RelayCommand(LogOut);
            CopyMarkingCodeReceiverURLCommand = new RelayCommand(CopyUPL);
            IsNotifierPanelShown = false;
            FillComPortFilds();
            FillTypeMarkingCodeVerificationFilds();
            FillTypeMakingCodePasteFromClipboardFilds();
            LoadSavedData();
        }

        private void FillComPortFilds()
        {
            // The device list reflects the ports found at construction; the empty-key placeholder
            // is added later, in LoadSavedData.
            ComPortDevicesList = new ObservableDictionary<String, String>(SerialPortHelper.GetSerialPortDevices());
            ComPortBaudRatesList = new ObservableCollection<int>(new int[] {
                    4800,
                    9600,
                    14400,
                    19200,
                    38400,
                    57600,
                    115200,
                    128000,
                    256000});
            // The stored parity setting is later used as a key into this dictionary, so
            // LoadSavedData expects it to be one of these five values.
            ComPortParitiesList = new ObservableDictionary<Parity, string>
                {
                    { Parity.Even, "Четный" },
                    { Parity.Mark, "1" },
                    { Parity.None, "Без контроля" },
                    { Parity.Odd, "Нечетный" },
                    { Parity.Space, "0" }
                };

            ComPortDataBitsList = new ObservableCollection<int>(new int[] {
                    5,
                    6,
                    7,
                    8});

            // StopBits.None is offered here, and the selected key is passed unchanged to the test
            // device and to the stored settings.
            ComPortStopBitsList = new ObservableDictionary<StopBits, string>
                {
                    { StopBits.None, "Нет" },
                    { StopBits.One, "1" },
                    { StopBits.OnePointFive, "1.5" },
                    { StopBits.Two, "2" },
                };
        }
        private void FillTypeMarkingCodeVerificationFilds()
        {
            TypeMarkingCodeVerificationList = new ObservableDictionary<TypeMarkingCodeVerificationEnum, string>
                {
                    { TypeMarkingCodeVerificationEnum.WithoutVerification, "Без проверки" },
                    { TypeMarkingCodeVerificationEnum.LocalTSPIoT, "Локальный ТС ПИоТ" },
                    { TypeMarkingCodeVerificationEnum.CloudTSPIoT, "Облачный ТС ПИоТ" },
                    { TypeMarkingCodeVerificationEnum.CheckingForPermissiveRegime, "Проверка по токену ГИС МТ" }
                };
        }

        private void FillTypeMakingCodePasteFromClipboardFilds()
        {
            ClipboardActionModeList = new ObservableDictionary<ClipboardActionModeEnum, string>
                {
                    { ClipboardActionModeEnum.WithoutInsertion, "Копирование" },
                    { ClipboardActionModeEnum.AutomaticInsertion, "Копирование + Вставка" },
                    { ClipboardActionModeEnum.AutomaticInsertionWithEnter, "Копирование + Вставка + Enter" }
                };

        }

        /// <summary>
        /// Each line uses a chained assignment that sets the Original field first and then the
        /// property, so both start out equal and SaveSettings sees no change until the user edits.
        /// The property setters run here too; DropComDeviceConnection finds nothing open yet, and
        /// the device setter leaves testing mode off.
        /// </summary>
        private void LoadSavedData()
        {
            // ComDevice
            KeyValuePair<String, string> selectedComPortDevice = new KeyValuePair<String, string>(String.Empty, "Не выбран");
            // Adds the placeholder with an empty key; it stays in the list across refreshes and is
            // the fallback selection.
            ComPortDevicesList.Add(selectedComPortDevice);

            var ComDevicePortOfSettings = App.Settings.ComDevicePort;
            // A stored port that is not among the current devices falls back to the placeholder,
            // for example a saved COM5 that is unplugged at startup.
            if (!this.ComPortDevicesList.Contains(ComDevicePortOfSettings))
            {
                this.SelectedComPortDevice = selectedComPortDeviceOriginal = selectedComPortDevice;
            }
            else
            {
                this.SelectedComPortDevice = selectedComPortDeviceOriginal = new KeyValuePair<String, string>(ComDevicePortOfSettings, ComPortDevicesList[ComDevicePortOfSettings]);
            }
            this.SelectedComPortBaudRate = selectedcomPortBaudRateOriginal = App.Settings.ComDeviceBaudRate;

            this.SelectedComPortDataBit = selectedcomPortDataBitOriginal = App.Settings.ComDeviceDataBit;
            
            var comDeviceStopBit = App.Settings.ComDeviceStopBit;
            // Looks up the label by the stored value, which therefore has to be one of the keys
            // filled in FillComPortFilds.
            this.SelectedComPortStopBit = selectedComPortStopBitOriginal = new KeyValuePair<StopBits, string>(comDeviceStopBit, ComPortStopBitsList[comDeviceStopBit]);
            
            var comDeviceParity = App.Settings.ComDeviceParity;
            this.SelectedComPortParity = selectedcomPortParityOriginal = new KeyValuePair<Parity, string>(comDeviceParity, ComPortParitiesList[comDeviceParity]);

            this.comDeviceTerminatingChar = comDeviceTerminatingCharOriginal = App.Settings.ComDeviceTerminatingChar;

            // These two flags are overwritten a few lines later by the
            // SelectedTypeMarkingCodeVerification setter, which derives them from the stored mode.
            // Their Original fields keep the stored values, so if the two disagree, the next save
            // writes the derived ones.
            this.ValidateInGIS = validateInGISOriginal = App.Settings.ValidateInGIS;

            this.ValidateInLocalTSPIoT = validateInLocalTSPIoTOriginal = App.Settings.ValidateInLocalTSPIoT;

            this.ShopId = shopIdOriginal = App.Settings.ShopId;
            this.ShopSecret = shopSecretOriginal = App.Settings.ShopSecret;

            var typeMarkingCodeVerification = App.Settings.TypeMarkingCodeVerification;
            this.SelectedTypeMarkingCodeVerification = selectedTypeMarkingCodeVerificationOriginal = new KeyValuePair<TypeMarkingCodeVerificationEnum, string>(typeMarkingCodeVerification, TypeMarkingCodeVerificationList[typeMarkingCodeVerification]);

            this.TSPIoTIpAddress = tsPIoTIpAddressOriginal = App.Settings.TSPIoTIpAddress;
            // Stored as an int but edited as text, hence ToString; SaveSettings parses it back
            // before writing.
            this.TSPIoTPort = tsPIoTPortOriginal = App.Settings.TSPIoTPort.ToString();

            var typeClipboardActionMode = App.Settings.ClipboardActionMode;
            this.SelectedClipboardActionMode = selectedClipboardActionModeOriginal = new KeyValuePair<ClipboardActionModeEnum, string>(typeClipboardActionMode, ClipboardActionModeList[typeClipboardActionMode]);

            this.MarkingCodeReceiverIsRunning = markingCodeReceiverIsRunningOriginal = App.Settings.MarkingCodeReceiverIsRunning;
            this.MarkingCodeReceiverPort = markingCodeReceiverPortOriginal = App.Settings.MarkingCodeReceiverPort.ToString();
        }
        #endregion



        #region METHODS


        /// <summary>
        /// For each option, the current value is compared with its Original; on a difference the
        /// setting is written and Original moves forward, so a repeated save writes nothing new.
        /// Selections are compared by Key only. SaveChanges and the confirmation message run even
        /// when nothing has changed.
        /// </summary>
        void SaveSettings(Object obj)
        {
            if (selectedComPortDevice.Key != selectedComPortDeviceOriginal.Key)
            {
                App.Settings.ComDevicePort = selectedComPortDevice.Key;
                selectedComPortDeviceOriginal = selectedComPortDevice;
            }

            if (selectedcomPortBaudRate != selectedcomPortBaudRateOriginal)
            {
                App.Settings.ComDeviceBaudRate = selectedcomPortBaudRateOriginal = selectedcomPortBaudRate;
            }

            if (selectedcomPortParity.Key != selectedcomPortParityOriginal.Key)
            {
                App.Settings.ComDeviceParity =  selectedcomPortParity.Key;
                selectedcomPortParityOriginal = selectedcomPortParity;
            }

            if (selectedcomPortDataBit != selectedcomPortDataBitOriginal)
            {
                App.Settings.ComDeviceDataBit = selectedcomPortDataBitOriginal = selectedcomPortDataBit;
            }

            if (selectedComPortStopBit.Key != selectedComPortStopBitOriginal.Key)
            {
                App.Settings.ComDeviceStopBit = selectedComPortStopBit.Key;
                selectedComPortStopBitOriginal = selectedComPortStopBit;
            }
            // The terminating character is changed only by a test scan in OnComMessage, and this
            // is where that result gets persisted.
            if (comDeviceTerminatingChar != comDeviceTerminatingCharOriginal)
            {
                App.Settings.ComDeviceTerminatingChar = comDeviceTerminatingChar;
                comDeviceTerminatingCharOriginal = comDeviceTerminatingChar;
            }

            if(validateInGIS != validateInGISOriginal)
            {
                App.Settings.ValidateInGIS = validateInGIS;
                validateInGISOriginal = validateInGIS;
            }

            if (validateInLocalTSPIoT != validateInLocalTSPIoTOriginal)
            {
                App.Settings.ValidateInLocalTSPIoT = validateInLocalTSPIoT;
                validateInLocalTSPIoTOriginal = validateInLocalTSPIoT;
            }
            if (shopId != shopIdOriginal)
            {
                App.Settings.ShopId = shopId;
                shopIdOriginal = shopId;
            }
            if (shopSecret != shopSecretOriginal)
            {
                App.Settings.ShopSecret = shopSecret;
                shopSecretOriginal = shopSecret;
            }
            if (selectedTypeMarkingCodeVerification.Key != selectedTypeMarkingCodeVerificationOriginal.Key)
            {
                App.Settings.TypeMarkingCodeVerification = selectedTypeMarkingCodeVerification.Key;
                selectedTypeMarkingCodeVerificationOriginal = selectedTypeMarkingCodeVerification;
            }
            if (tsPIoTIpAddress != tsPIoTIpAddressOriginal)
            {
                App.Settings.TSPIoTIpAddress = tsPIoTIpAddress;
                tsPIoTIpAddressOriginal = tsPIoTIpAddress;
            }
            if (tsPIoTPort != tsPIoTPortOriginal)
            {
                // The port is written only if it parses. Otherwise Original keeps the old text,
                // the stored setting stays as it was, and the field still counts as changed on the
                // next save. CanSaveSettings blocks this case only while ValidateInLocalTSPIoT is
                // on.
                if (FieldValidator.TryParsePort(tsPIoTPort, out int port))
                {
                    App.Settings.TSPIoTPort = port;
                    tsPIoTPortOriginal = tsPIoTPort;
                }

            }
            if (selectedClipboardActionMode.Key != selectedClipboardActionModeOriginal.Key)
            {
                App.Settings.ClipboardActionMode = selectedClipboardActionMode.Key;
                selectedClipboardActionModeOriginal = selectedClipboardActionMode;
            }

            if (markingCodeReceiverIsRunning != markingCodeReceiverIsRunningOriginal)
            {
                App.Settings.MarkingCodeReceiverIsRunning = markingCodeReceiverIsRunning;
                markingCodeReceiverIsRunningOriginal = markingCodeReceiverIsRunning;
            }
            if (markingCodeReceiverPort != markingCodeReceiverPortOriginal)
            {
                // Same rule as the TS PIoT port: unparsable text leaves the stored receiver port
                // unchanged. CanSaveSettings checks it only while the receiver is running.
                if (FieldValidator.TryParsePort(markingCodeReceiverPort, out int port))
                {
                    App.Settings.MarkingCodeReceiverPort = port;
                    markingCodeReceiverPortOriginal = markingCodeReceiverPort;
                }
            }
            
            App.Settings.SaveChanges();
            ShowNotifierMessage("Изменения сохранены", false);
        }

        private void ConnectToComPort()
        {
            // Dropping first avoids a second open device and duplicate hub subscriptions when
            // testing is switched on again.
            DropComDeviceConnection();
            OnComMessageToken = App.MessageHub.Subscribe<ComDeviceRecievedMessage>(OnComMessage);
            OnComErrorMessageToken = App.MessageHub.Subscribe<ComDeviceErrorMessage>(OnComErrorMessage);
            // Uses the current backing fields, not the Original ones, so unsaved edits are what
            // gets tested.
            tmpComDevice = new ComDeviceTestMode(selectedComPortDevice.Key, selectedcomPortBaudRate, selectedcomPortParity.Key, selectedComPortStopBit.Key, selectedcomPortDataBit);
        }

        /// <summary>
        /// Does nothing when no test device is open, so setters and LoadSavedData can call it
        /// freely.
        /// </summary>
        public void DropComDeviceConnection()
        {
            if (tmpComDevice != null)
            {
                tmpComDevice.Close();
                tmpComDevice = null;
                RaisePropertyChanged("IsComDeviceConnected");
                App.MessageHub.Unsubscribe<ComDeviceRecievedMessage>(OnComMessageToken);
                App.MessageHub.Unsubscribe<ComDeviceErrorMessage>(OnComErrorMessageToken);
            }
        }

        /// <summary>
        /// Expects the received text to be a barcode and a code separated by '|'. For example,
        /// "elriza-windows-testing-ffd-mark|abcline-ending-test\r" gives a barcode equal to
        /// testMarkData and the code "abcline-ending-test\r". The text after the tag, "\r", is then
        /// stored in hex form as the terminating character.
        /// </summary>
        private void OnComMessage(ComDeviceRecievedMessage message)
        {
            String barcodeMessageFromComDevice = message.Recieved;

            String barcode = barcodeMessageFromComDevice.Split('|')[0];
            // ElementAtOrDefault yields null when there is no '|', and that becomes an empty code,
            // so such a message always counts as a failed read.
            String code = barcodeMessageFromComDevice.Split('|').ElementAtOrDefault(1) ?? String.Empty;

            if (code.Length > 0)
            {
                String tag = "line-ending-test";
                int tagStart = code.IndexOf(tag);
                if (tagStart >= 0)
                {
                    var lineEnd = code.Substring(tagStart + tag.Length);
                    // Only the in-memory field changes; it reaches App.Settings on the next
                    // SaveSettings.
                    comDeviceTerminatingChar = Helpers.HexadecimalEncoding.ToHexString(lineEnd);
                }
            }

            // Success needs both an exact match with testMarkData and a non-empty part after the
            // first '|'.
            if (barcode == testMarkData && code.Length > 0)
            {
                ShowNotifierMessage("Маркировка успешно считана", false);
            }
            else
            {
                ShowNotifierMessage("Не удалось считать маркировку.\r\nПрочитанная маркировка не соответствует тестовой", true);
            }

        }
        private void OnComErrorMessage(ComDeviceErrorMessage message)
        {
            ShowNotifierMessage(message.Error, true);
        }

        /// <summary>
        /// Waits the given number of milliseconds without blocking the caller, then runs the
        /// action.
        /// </summary>
        private async Task Execute(Action action, int timeoutInMilliseconds)
        {
            await Task.Delay(timeoutInMilliseconds);
            action();
        }

        /// <summary>
        /// This is async void, so callers do not wait for it. Each call starts its own 4000 ms
        /// timer that hides the panel, so an earlier call's timer can hide a later message before
        /// that message's four seconds have passed.
        /// </summary>
        private async void ShowNotifierMessage(String text, bool isError)
        {
            NotifierMessage = text;
            IsNotifierPanelShown = true;
            IsErrorMessage = isError;

            await Execute(() =>
               {
                   IsNotifierPanelShown = false;
               }, 4000);
        }

        /// <summary>
        /// Diffs the port names now present against those already listed. For example, if the list
        /// has the placeholder, COM1 and COM3, and the system now reports COM1 and COM4, then COM3
        /// is removed and COM4 is added, and COM1 keeps its entry and its selection.
        /// </summary>
        private void RefreshDevices(Object obj)
        {
            Dictionary<String, String> ports = SerialPortHelper.GetSerialPortDevices();
            List<string> previousPortsNames = ComPortDevicesList.Keys.ToList();
            // The placeholder is left out of the comparison so it is never treated as a vanished
            // port and removed.
            if (previousPortsNames.Contains(String.Empty))
                previousPortsNames.Remove(String.Empty);
            List<string> portsNames = ports.Keys.ToList();
            List<string> removedPortsNames = previousPortsNames.Except(portsNames).ToList();
            List<string> addedPortsNames = portsNames.Except(previousPortsNames).ToList();

            if (removedPortsNames.Count() > 0)
            {
                foreach (String portName in removedPortsNames)
                {
                    if (portName == selectedComPortDevice.Key)
                    {
                        // If the selected port vanished, the selection falls back to the
                        // placeholder before the entry is removed; that setter also closes any
                        // test connection.
                        SelectedComPortDevice = new KeyValuePair<String, string>(String.Empty, ComPortDevicesList[String.Empty]);
                    }
                    ComPortDevicesList.Remove(portName);
                }
                RaisePropertyChanged("SelectedComPortDevice");
            }

            if (addedPortsNames.Count() > 0)
            {
                foreach (var portName in addedPortsNames)
                {
                    // Added ports go to the end of the dictionary with the display text reported
                    // by SerialPortHelper.
                    ComPortDevicesList.Add(portName, ports[portName]);
                }
            }
        }

        private void HideNotifyMessage(Object obj)
        {
            IsNotifierPanelShown = false;
        }

        private void LogOut(Object obj)
        {
            var result = MessageBox.Show("Приложение будет перезапущено и данные для входа удалены. Продолжить?",
                            "Внимание",
                            MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            // Cancel returns without changing anything.
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            // Clears only the stored credentials, not this view model's ShopId and ShopSecret
            // properties, saves them, and then publishes LogoutMessage for subscribers of the
            // message hub.
            App.Settings.ShopId = String.Empty;
            App.Settings.ShopSecret = String.Empty;
            App.Settings.SaveChanges();
            App.MessageHub.Publish(new LogoutMessage(this));
        }
        private void CopyUPL(Object obj)
        {
            // Always copies without insertion, whatever SelectedClipboardActionMode currently
            // holds.
            ClipboardHelper.Insert(MarkingCodeReceiverURL, ClipboardActionModeEnum.WithoutInsertion);
        }
        #endregion

        #region CONDITIONS
        /// <summary>
        /// The checks run in order, and the first failure returns false. For example, with the
        /// receiver off, GIS validation on and a blank ShopSecret, the result is false. With GIS
        /// validation off, the credentials are never checked.
        /// </summary>
        private bool CanSaveSettings(Object obj)
        {
            // Validate TSPIoT
            if (ValidateInLocalTSPIoT)
            {
                if(!FieldValidator.IsFullValidIpv4(tsPIoTIpAddress))
                    return false;
                if (!FieldValidator.TryParsePort(tsPIoTPort, out _))
                    return false;
            }

            // Validate URL Endpoint
            if (MarkingCodeReceiverIsRunning)
                if (!FieldValidator.TryParsePort(markingCodeReceiverPort, out _))
                    return false;

            // Validate Check token
            if (!validateInGIS)
                return true;
            return !string.IsNullOrWhiteSpace(ShopId) && !string.IsNullOrWhiteSpace(ShopSecret);
        }
        #endregion

    }
}
