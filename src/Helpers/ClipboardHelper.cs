using System;
using System.Windows;
using ElriZa.Core.Enum;
using NLog;

namespace ElriZa.Helpers
{
    /// <summary>
    /// Работа с буфером обмена; вызывается из потоков COM-порта, HTTP-сервера и проверок, поэтому
    /// всё выполняется в потоке интерфейса
    /// </summary>
    public static class ClipboardHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Clear()
        {
            RunOnUiThread(() =>
            {
                Clipboard.Clear();
                return true;
            });
        }

        /// <summary>
        /// Копирует текст в буфер обмена и, в зависимости от режима, вставляет его в окно с фокусом
        /// </summary>
        /// <returns>Удалось ли выполнить действие</returns>
        public static bool Insert(string text, ClipboardActionModeEnum mode)
        {
            return RunOnUiThread(() =>
            {
                Clipboard.SetDataObject(text, true);

                if (mode == ClipboardActionModeEnum.AutomaticInsertion || mode == ClipboardActionModeEnum.AutomaticInsertionWithEnter)
                {
                    System.Windows.Forms.SendKeys.SendWait("^v");
                }

                if (mode == ClipboardActionModeEnum.AutomaticInsertionWithEnter)
                {
                    System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                }

                return true;
            });
        }

        private static bool RunOnUiThread(Func<bool> action)
        {
            try
            {
                return Application.Current.Dispatcher.Invoke(action);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при работе с буфером обмена");
                return false;
            }
        }
    }
}
