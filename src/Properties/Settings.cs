/*
 * Declares the user-scoped settings stored by ApplicationSettingsBase. Each property reads and
 * writes the base indexer under its own name, which is the key SettingsHelper passes to
 * Settings.Default. Strings and booleans have defaults, while most int? settings have none and
 * stay null until saved. For those, SettingsHelper.GetIntValue throws SettingsNoValueException.
 */
using System.Configuration;

namespace ElriZa.Properties
{
    /// <summary>
    /// Пользовательские настройки программы; хранятся между запусками в user.config
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The one instance shared by all code; Synchronized marks it for thread-safe access and
        /// returns the same object, so the cast holds.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// A fresh user.config, as after installing a new version, yields True.
        /// SettingsHelper.Upgrade then copies the previous version's values and saves False, so the
        /// copy happens once per version.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired { get => (bool)this[nameof(UpgradeRequired)]; set => this[nameof(UpgradeRequired)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ComDevicePort { get => (string)this[nameof(ComDevicePort)]; set => this[nameof(ComDevicePort)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ComDeviceTerminatingChar { get => (string)this[nameof(ComDeviceTerminatingChar)]; set => this[nameof(ComDeviceTerminatingChar)] = value; }

        /// <summary>
        /// No default value, so the setting reads as null until a value is saved.
        /// </summary>
        [UserScopedSetting]
        public int? ComDeviceBaudRate { get => (int?)this[nameof(ComDeviceBaudRate)]; set => this[nameof(ComDeviceBaudRate)] = value; }

        [UserScopedSetting]
        public int? ComDeviceParity { get => (int?)this[nameof(ComDeviceParity)]; set => this[nameof(ComDeviceParity)] = value; }

        [UserScopedSetting]
        public int? ComDeviceDataBit { get => (int?)this[nameof(ComDeviceDataBit)]; set => this[nameof(ComDeviceDataBit)] = value; }

        [UserScopedSetting]
        public int? ComDeviceStopBit { get => (int?)this[nameof(ComDeviceStopBit)]; set => this[nameof(ComDeviceStopBit)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ShopId { get => (string)this[nameof(ShopId)]; set => this[nameof(ShopId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ShopSecret { get => (string)this[nameof(ShopSecret)]; set => this[nameof(ShopSecret)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ValidateInGIS { get => (bool)this[nameof(ValidateInGIS)]; set => this[nameof(ValidateInGIS)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ValidateInLocalTSPIoT { get => (bool)this[nameof(ValidateInLocalTSPIoT)]; set => this[nameof(ValidateInLocalTSPIoT)] = value; }

        /// <summary>
        /// No default; it stays null until chosen, and GetIntValue throws for it until then.
        /// </summary>
        [UserScopedSetting]
        public int? TypeMarkingCodeVerification { get => (int?)this[nameof(TypeMarkingCodeVerification)]; set => this[nameof(TypeMarkingCodeVerification)] = value; }

        /// <summary>
        /// The default points at a TS PIoT running on this machine.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string TSPIoTIpAddress { get => (string)this[nameof(TSPIoTIpAddress)]; set => this[nameof(TSPIoTIpAddress)] = value; }

        /// <summary>
        /// The default text "51401" is converted to the int? 51401; it differs from the receiver's
        /// default of 51402.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("51401")]
        public int? TSPIoTPort { get => (int?)this[nameof(TSPIoTPort)]; set => this[nameof(TSPIoTPort)] = value; }

        /// <summary>
        /// No default; null until the user saves a mode.
        /// </summary>
        [UserScopedSetting]
        public int? ClipboardActionMode { get => (int?)this[nameof(ClipboardActionMode)]; set => this[nameof(ClipboardActionMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MarkingCodeReceiverIsRunning { get => (bool)this[nameof(MarkingCodeReceiverIsRunning)]; set => this[nameof(MarkingCodeReceiverIsRunning)] = value; }

        /// <summary>
        /// The default text "51402" is converted to the int? 51402.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("51402")]
        public int? MarkingCodeReceiverPort { get => (int?)this[nameof(MarkingCodeReceiverPort)]; set => this[nameof(MarkingCodeReceiverPort)] = value; }
    }
}
