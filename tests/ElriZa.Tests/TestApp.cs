using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ElriZa.Core;
using ElriZa.DTO;
using TinyMessenger;
using Xunit;

// AppSettings.cs names this WPF namespace without using it
namespace System.Windows.Documents
{
}

namespace ElriZa
{
    /// <summary>
    /// The statics that App.OnStartup sets up; the real App derives from WPF's Application
    /// </summary>
    public class App
    {
        public static TinyMessengerHub MessageHub { get; set; }

        public static AppSettings Settings { get; set; }

        public static CashierWithPassword CurrentCashier { get; set; }
    }
}

namespace ElriZa.Tests
{
    /// <summary>
    /// Tests that share App's statics and the user settings; a collection never runs in parallel with itself
    /// </summary>
    [CollectionDefinition(Name)]
    public class AppCollection
    {
        public const string Name = "App";
    }

    /// <summary>
    /// Sets App up as OnStartup does, with a new hub for each test
    /// </summary>
    public abstract class AppTest
    {
        protected AppTest()
        {
            App.MessageHub = new TinyMessengerHub();
            App.Settings = AppSettings.GetInstance();
        }

        /// <summary>
        /// The next message of the type published on the hub
        /// </summary>
        protected static Task<T> Expect<T>() where T : class, ITinyMessage
        {
            var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            App.MessageHub.Subscribe<T>(message => next.TrySetResult(message));
            return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    internal static class UserSettingsIsolation
    {
        /// <summary>
        /// user.config lives under LocalApplicationData, which on Linux is $XDG_DATA_HOME when that
        /// folder exists: give each run its own before anything reads the settings
        /// </summary>
        [ModuleInitializer]
        internal static void Run()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ElriZa.Tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.FullName);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => dir.Delete(true);
        }
    }
}
