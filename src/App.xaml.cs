/*
 * Runs as a tray program and wires its lifetime through the shared message hub. OnStartup creates
 * the hub and settings first and subscribes exit, restart and update handlers. It then starts an
 * update check in the background and only after that builds the tray icon and the scanner. When
 * the check finds a newer version, it stores the download URL in updateUrl and publishes a message
 * that shows it. A later update message runs DownloadAndStartUpdate with that URL, and it ends by
 * publishing AppExitMessage, which EndProcess handles on the UI thread.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ElriZa.Core;
using ElriZa.DTO;
using ElriZa.Helpers;
using ElriZa.Messages;
using ElriZa.UI;
using Newtonsoft.Json.Linq;
using NLog;
using TinyMessenger;

namespace ElriZa
{
    /// <summary>
    /// Программа в трее: на старте создаёт шину сообщений, настройки, значок в трее и сканер
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static so any class can reach it through App; it is null until OnStartup assigns it.
        /// </summary>
        public static TinyMessengerHub MessageHub { get; private set; }

        public static AppSettings Settings { get; private set; }

        public static CashierWithPassword CurrentCashier { get; set; }

        private Tray tray;
        private Scanner scanner;
        /// <summary>
        /// Assigned only by CheckForUpdate when the feed offers a newer version. If an update
        /// message arrives before that, new Uri(null) throws in DownloadAndStartUpdate and the
        /// error is only logged.
        /// </summary>
        private string updateUrl;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The hub must exist before the subscriptions below and before anything publishes to
            // it.
            MessageHub = new TinyMessengerHub();
            Settings = AppSettings.GetInstance();

            // Messages can be published from background tasks (DownloadAndStartUpdate publishes
            // AppExitMessage from Task.Run), so exit and restart are queued onto the UI thread
            // that owns the tray icon.
            MessageHub.Subscribe<AppExitMessage>(_ => Dispatcher.BeginInvoke(new Action(EndProcess)));
            MessageHub.Subscribe<LogoutMessage>(_ => Dispatcher.BeginInvoke(new Action(Restart)));
            // The download runs on the thread pool so the UI thread is not blocked while the file
            // is fetched.
            MessageHub.Subscribe<AppDoUpdatestMessage>(_ => Task.Run(DownloadAndStartUpdate));

            // Fire-and-forget: CheckForUpdate catches and logs its own errors, so nothing awaits
            // this task.
            Task.Run(CheckForUpdate);

            tray = new Tray();
            scanner = new Scanner();
        }

        /// <summary>
        /// The null-conditional covers a startup that failed before the tray was created.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            ((IDisposable)tray)?.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// Завершение программы: значок убирается из трея, а процесс завершается без Shutdown,
        /// который снова закрыл бы окна и запустил их обработчики закрытия
        /// </summary>
        private void EndProcess()
        {
            ((IDisposable)tray).Dispose();
            Environment.Exit(0);
        }

        /// <summary>
        /// Перезапуск программы: значок убирается из трея до запуска нового экземпляра
        /// </summary>
        private void Restart()
        {
            ((IDisposable)tray).Dispose();
            // ResourceAssembly.Location is this program's assembly file, so a new copy starts
            // before this process exits.
            Process.Start(ResourceAssembly.Location);
            Environment.Exit(0);
        }

        /// <summary>
        /// Проверка наличия новой версии программы
        /// </summary>
        private async Task CheckForUpdate()
        {
            try
            {
                using var client = new HttpClient();
                // The feed URL comes from the UpdateFeedUrl key in app.config; the JSON must carry
                // version, url and changelog fields.
                var feed = JObject.Parse(await client.GetStringAsync(ConfigurationManager.AppSettings["UpdateFeedUrl"]));

                if (new Version((string)feed["version"]) <= new Version(AppVersion.GetVersion()))
                {
                    return;
                }

                // Stored before the view is shown so that an update requested from that view finds
                // the URL.
                updateUrl = (string)feed["url"];

                // TinyMessenger delivers Publish synchronously on the calling thread, so
                // publishing through the dispatcher runs the subscribers on the UI thread.
                await Dispatcher.BeginInvoke(new Action(() =>
                    MessageHub.Publish(new AppShowUpdateViewMessage(this, (string)feed["version"], (string)feed["changelog"]))));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Не удалось проверить наличие обновлений");
            }
        }

        /// <summary>
        /// Загрузка и запуск обновления
        /// </summary>
        private async Task DownloadAndStartUpdate()
        {
            try
            {
                // The file name is the last segment of the URL path; for example,
                // ".../update/ElriZa-update.cmd" becomes %TEMP%\ElriZa-update.cmd, and File.Create
                // overwrites an existing file of that name.
                var fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(updateUrl).LocalPath));

                // The using block closes the file before Process.Start runs it.
                using (var client = new HttpClient())
                using (var file = File.Create(fileName))
                {
                    await (await client.GetStreamAsync(updateUrl)).CopyToAsync(file);
                }

                // Once the downloaded file has started, AppExitMessage ends this process so that
                // the update can replace it.
                Process.Start(fileName);
                MessageHub.Publish(new AppExitMessage(this));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Не удалось загрузить обновление");
            }
        }
    }
}
