/*
 * Tests the settings object of the shared App. Values set on it stay staged until SaveChanges,
 * which stores them and publishes a SettingsChangedMessage naming the changed keys and the
 * configured state. IsConfigured depends on the five serial-port values being saved, and
 * IsAuthorized depends on both the shop id and the secret. The constructor runs before each test,
 * so every test starts from reset user settings.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using ElriZa.Core;
using ElriZa.Core.Com;
using ElriZa.Messages;
using Xunit;
using UserSettings = ElriZa.Properties.Settings;

namespace ElriZa.Tests
{
    [Collection(AppCollection.Name)]
    public class AppSettingsTests : AppTest
    {
        /// <summary>
        /// Maps each serial-port setting key to a setter with a test value. The keys are also the
        /// names SaveChanges is expected to report, compared in this order after the three shop
        /// values.
        /// </summary>
        private static readonly Dictionary<string, Action<AppSettings>> ComValues = new Dictionary<string, Action<AppSettings>>
        {
            ["ComDevicePort"] = settings => settings.ComDevicePort = "COM3",
            ["ComDeviceBaudRate"] = settings => settings.ComDeviceBaudRate = 19200,
            ["ComDeviceParity"] = settings => settings.ComDeviceParity = Parity.None,
            ["ComDeviceDataBit"] = settings => settings.ComDeviceDataBit = 8,
            ["ComDeviceStopBit"] = settings => settings.ComDeviceStopBit = StopBits.None,
        };

        public AppSettingsTests()
        {
            // stores what earlier tests left staged, forgets all that is stored, then lets
            // SaveChanges recompute the cached IsConfigured
            App.Settings.ShopId = string.Empty;
            App.Settings.SaveChanges();
            UserSettings.Default.Reset();
            App.Settings.ShopId = string.Empty;
            App.Settings.SaveChanges();
        }

        [Fact]
        public async Task SaveChanges_StoresTheValuesAndPublishesTheirKeys()
        {
            var published = Expect<SettingsChangedMessage>();
            App.Settings.ShopId = "shop-7";
            App.Settings.TSPIoTPort = 8443;
            App.Settings.ValidateInGIS = true;
            foreach (var save in ComValues.Values)
            {
                save(App.Settings);
            }
            // The getter still gives the stored value, which shows that the set above is only
            // staged until SaveChanges.
            Assert.Equal("", App.Settings.ShopId);

            App.Settings.SaveChanges();
            // Reload rereads the persisted user settings, so the assertion below sees what reached
            // storage rather than values still held in memory.
            UserSettings.Default.Reload();

            Assert.Equal(("shop-7", 8443, true), (App.Settings.ShopId, App.Settings.TSPIoTPort, App.Settings.ValidateInGIS));
            var message = await published;
            // Eight names are expected: ShopId, TSPIoTPort and ValidateInGIS, then the five keys
            // of ComValues.
            Assert.Equal(new[] { "ShopId", "TSPIoTPort", "ValidateInGIS" }.Concat(ComValues.Keys), message.ChangedSettings);
            Assert.True(message.IsConfigured);
        }

        /// <summary>
        /// With null, all five serial values are saved and IsConfigured must turn true. Naming a
        /// key leaves that one value unsaved, and that keeps IsConfigured false. It starts false
        /// only because the constructor reset the stored settings.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("ComDevicePort")]
        [InlineData("ComDeviceStopBit")]
        public void IsConfigured_OnceThePortAndFourComValuesAreSaved(string unsaved)
        {
            Assert.False(App.Settings.IsConfigured);

            foreach (var save in ComValues.Where(value => value.Key != unsaved))
            {
                save.Value(App.Settings);
            }
            App.Settings.SaveChanges();

            Assert.Equal(unsaved == null, App.Settings.IsConfigured);
        }

        [Fact]
        public async Task DefaultComValues_OpenThePort()
        {
            // The wait begins before the device is created, so an availability message published
            // while the device opens the port is not missed.
            var available = Expect<ComDeviceAvaliabilityMessage>();

            // a pseudo-terminal stands in for the scanner's port
            var device = new ComDeviceTestMode("/dev/ptmx", App.Settings.ComDeviceBaudRate, App.Settings.ComDeviceParity, App.Settings.ComDeviceStopBit, App.Settings.ComDeviceDataBit);

            Assert.True((await available).IsAvaliable);
            device.Close();
        }

        /// <summary>
        /// Only the first case, with both a shop id and a secret, is authorized; an empty value on
        /// either side gives false.
        /// </summary>
        [Theory]
        [InlineData("shop-7", "s3cret", true)]
        [InlineData("shop-7", "", false)]
        [InlineData("", "s3cret", false)]
        public void IsAuthorized_NeedsShopIdAndSecret(string shopId, string secret, bool authorized)
        {
            App.Settings.ShopId = shopId;
            App.Settings.ShopSecret = secret;
            App.Settings.SaveChanges();

            Assert.Equal(authorized, App.Settings.IsAuthorized);
        }
    }
}
