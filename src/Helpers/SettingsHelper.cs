using System;
using System.Collections.Generic;
using ElriZa.Properties;

namespace ElriZa.Helpers
{
    /// <summary>
    /// Чтение и сохранение пользовательских настроек по ключу
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Перенос настроек из предыдущей версии программы
        /// </summary>
        public static void Upgrade()
        {
            if (!Settings.Default.UpgradeRequired) return;

            Settings.Default.Upgrade();
            Settings.Default.UpgradeRequired = false;
            Settings.Default.Save();
        }

        public static string GetStringValue(string key)
        {
            return (string)Settings.Default[key] ?? string.Empty;
        }

        public static bool GetBoolValue(string key)
        {
            return (bool)Settings.Default[key];
        }

        /// <summary>
        /// Целое значение настройки
        /// </summary>
        /// <exception cref="SettingsNoValueException">У настройки нет значения</exception>
        public static int GetIntValue(string key)
        {
            var value = (int?)Settings.Default[key];

            if (value is null)
            {
                throw new SettingsNoValueException(key);
            }

            return value.Value;
        }

        public static void SaveSettings(Dictionary<string, object> values)
        {
            foreach (var pair in values)
            {
                Settings.Default[pair.Key] = pair.Value;
            }

            Settings.Default.Save();
        }
    }

    /// <summary>
    /// У настройки нет сохранённого значения
    /// </summary>
    public class SettingsNoValueException : Exception
    {
        public SettingsNoValueException(string key) : base($"Настройка {key} не задана")
        {
        }
    }
}
