/*
 * Holds the application's settings as one shared object: getters read stored values through
 * SettingsHelper, while setters only queue new values in a static pending map that SaveChanges
 * writes out in one batch. After writing, SaveChanges publishes a SettingsChangedMessage listing
 * the changed keys, with an IsConfigured value recomputed from the freshly stored settings.
 * Getters return the stored value, not a pending one: setting ComDeviceBaudRate to 19200 and
 * reading it before SaveChanges still returns the old value. IsConfigured and IsAuthorized report
 * whether the serial-port settings and the shop credentials are filled in.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Documents;
using ElriZa.Core.Enum;
using ElriZa.Helpers;
using ElriZa.Messages;

namespace ElriZa.Core
{
    public class AppSettings
    {
        /// <summary>
        /// Lock object for the double-checked creation in GetInstance.
        /// </summary>
        private static object syncRoot = new Object();
        
        private static AppSettings instance = null;

        /// <summary>
        /// Runs once, from GetInstance. SettingsHelper.Upgrade is called before anything else reads
        /// settings; then the pending-change map and the key lists that IsConfigured checks are
        /// built. These fields are static, so the single instance shares them.
        /// </summary>
        private AppSettings()
        {
            SettingsHelper.Upgrade();

            tmpSettingsValue = new Dictionary<string, object>();
            
            // The port name is the only required string setting; IsConfigured treats null or empty
            // as not configured.
            settingsStringKeys = new List<string>()
            {
                "ComDevicePort",
            };
            
            // Required numeric settings: each must be stored and non-negative for IsConfigured to
            // return true.
            settingsIntKeys = new List<string>()
            {
                "ComDeviceBaudRate",
                "ComDeviceParity",
                "ComDeviceDataBit",
                "ComDeviceStopBit",
            };
        }

        /// <summary>
        /// Fallbacks that the property getters use through GetIntValue when nothing is stored.
        /// IsConfigured ignores them and still reports a missing key as not configured.
        /// </summary>
        private int DEFAULT_COM_PORT_BAUD_RATE = 9600;
        private Parity DEFAULT_COM_PORT_PARITY = Parity.None;
        private int DEFAULT_COM_PORT_DATA_BIT = 5;
        private StopBits DEFAULT_COM_PORT_STOP_BIT = StopBits.One;
        
        /// <summary>
        /// When SettingsHelper throws SettingsNoValueException, the default is returned and also
        /// queued as a pending change, so the next SaveChanges writes it even though the user never
        /// set that field. defaultValue is unboxed with (int), so it must be a boxed int or an
        /// int-based enum.
        /// </summary>
        private int GetIntValue(string key, object defaultValue)
        {
            try
            {
                return SettingsHelper.GetIntValue(key);
            }
            catch (SettingsNoValueException)
            {
                SaveTempValue(key, (int)defaultValue);

                return (int)defaultValue;
            }
        }

        /// <summary>
        /// Keys and values waiting for SaveChanges; a later set for the same key replaces the
        /// earlier value.
        /// </summary>
        private static Dictionary<string, object> tmpSettingsValue;
        
        private static List<string> settingsStringKeys;

        private static List<string> settingsIntKeys;
        
        /// <summary>
        /// The typed overloads box the value and route it to the object overload, so every property
        /// setter ends up in the same pending map.
        /// </summary>
        private void SaveTempValue(string key, int value)
        {
            SaveTempValue(key, (object)value);
        }

        private void SaveTempValue(string key, string value)
        {
            SaveTempValue(key, (object)value);
        }
        
        private void SaveTempValue(string key, Boolean value)
        {
            SaveTempValue(key, (object)value);
        }
        
        /// <summary>
        /// Overwrites an existing entry instead of adding it again, so Add never throws on a
        /// duplicate key.
        /// </summary>
        private void SaveTempValue(string key, object value)
        {
            if (tmpSettingsValue.ContainsKey(key))
            {
                tmpSettingsValue[key] = value;
            }
            else
            {
                tmpSettingsValue.Add(key, value);
            }
        }

        //SINGLETON
        public static AppSettings GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test keeps two threads that both passed the outer test from each building
            // one.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new AppSettings();
                }
            }

            return instance;
        }

        public String ComDevicePort
        {
            get
            {
                return SettingsHelper.GetStringValue("ComDevicePort");
            }
            set
            {
                SaveTempValue("ComDevicePort", value);
            }
        }

        public String ComDeviceTerminatingChar
        {
            get
            {
                return SettingsHelper.GetStringValue("ComDeviceTerminatingChar");
            }
            set
            {
                SaveTempValue("ComDeviceTerminatingChar", value);
            }
        }

        public int ComDeviceBaudRate
        {
            get
            {
                return GetIntValue("ComDeviceBaudRate", DEFAULT_COM_PORT_BAUD_RATE);
            }
            set
            {
                SaveTempValue("ComDeviceBaudRate", value);
            }
        }
        
        public Parity ComDeviceParity
        {
            get
            {
                // Parity is stored as its int value; the boxed enum default is unboxed to int
                // inside GetIntValue and cast back here.
                return (Parity)GetIntValue("ComDeviceParity", DEFAULT_COM_PORT_PARITY);
            }
            set
            {
                SaveTempValue("ComDeviceParity", (int)value);
            }
        }
        
        public int ComDeviceDataBit
        {
            get
            {
                return GetIntValue("ComDeviceDataBit", DEFAULT_COM_PORT_DATA_BIT);
            }
            set
            {
                SaveTempValue("ComDeviceDataBit", value);
            }
        }
        
        public StopBits ComDeviceStopBit
        {
            get
            {             
                return (StopBits)GetIntValue("ComDeviceStopBit", DEFAULT_COM_PORT_STOP_BIT);
            }
            set
            {
                SaveTempValue("ComDeviceStopBit", (int)value);
            }
        }
        
        public String ShopId
        {
            get
            {
                return SettingsHelper.GetStringValue("ShopId");
            }
            set
            {
                SaveTempValue("ShopId", value);
            }
        }

        public String ShopSecret
        {
            get
            {
                return SettingsHelper.GetStringValue("ShopSecret");
            }
            set
            {
                SaveTempValue("ShopSecret", value);
            }
        }

        public Boolean ValidateInGIS
        {
            get
            {
                return SettingsHelper.GetBoolValue("ValidateInGIS");
            }
            set
            {
                SaveTempValue("ValidateInGIS", value);
            }
        }

        public Boolean ValidateInLocalTSPIoT
        {
            get
            {
                return SettingsHelper.GetBoolValue("ValidateInLocalTSPIoT");
            }
            set
            {
                SaveTempValue("ValidateInLocalTSPIoT", value);
            }
        }

        public TypeMarkingCodeVerificationEnum TypeMarkingCodeVerification
        {
            get
            {
                return (TypeMarkingCodeVerificationEnum)GetIntValue("TypeMarkingCodeVerification", TypeMarkingCodeVerificationEnum.WithoutVerification);
            }
            set
            {
                SaveTempValue("TypeMarkingCodeVerification", (int)value);
            }
        }

        public string TSPIoTIpAddress
        {
            get
            {
                return SettingsHelper.GetStringValue("TSPIoTIpAddress");
            }
            set
            {
                SaveTempValue("TSPIoTIpAddress", value);
            }
        }
        
        public int TSPIoTPort
        {
            get
            {
                // Unlike the other numeric getters, this reads SettingsHelper directly with no
                // default and no catch, so a missing value is not replaced.
                return SettingsHelper.GetIntValue("TSPIoTPort");
            }
            set
            {
                SaveTempValue("TSPIoTPort", value);
            }
        }

        public ClipboardActionModeEnum ClipboardActionMode
        {
            get
            {
                return (ClipboardActionModeEnum)GetIntValue("ClipboardActionMode", ClipboardActionModeEnum.WithoutInsertion);
            }
            set
            {
                SaveTempValue("ClipboardActionMode", (int)value);
            }
        }

        public Boolean MarkingCodeReceiverIsRunning
        {
            get
            {
                return SettingsHelper.GetBoolValue("MarkingCodeReceiverIsRunning");
            }
            set
            {
                SaveTempValue("MarkingCodeReceiverIsRunning", value);
            }
        }
        
        public int MarkingCodeReceiverPort
        {
            get
            {
                return SettingsHelper.GetIntValue("MarkingCodeReceiverPort");
            }
            set
            {
                SaveTempValue("MarkingCodeReceiverPort", value);
            }
        }

        public void SaveChanges()
        { 
            // With nothing pending, nothing is written or published and the cached IsConfigured
            // stays as it was.
            if (tmpSettingsValue.Keys.Count <= 0) return;

            // Clearing the cache before the save makes the IsConfigured read in the message below
            // recompute from the values just stored.
            isConfigured = null;
            
            SettingsHelper.SaveSettings(tmpSettingsValue);

            // ToList copies the changed keys before the map is cleared on the next step, so
            // subscribers get the full list.
            App.MessageHub.Publish(new SettingsChangedMessage(App.Settings, tmpSettingsValue.Keys.ToList(), IsConfigured));

            tmpSettingsValue.Clear();
        }

        /// <summary>
        /// Cache for IsConfigured: null means not yet computed; only SaveChanges resets it.
        /// </summary>
        private bool? isConfigured = null;
        
        public bool IsConfigured
        {
            get
            {
                // Returns the cached answer if there is one. Otherwise every required string must
                // be non-empty and every required int must be stored and at least 0. The first
                // failing key caches false and returns: a stored ComDeviceParity of -1 gives false
                // without ComDeviceStopBit ever being read.
                if (isConfigured is not null) return (bool)isConfigured;
                
                foreach (var key in settingsStringKeys)
                {
                    var value = SettingsHelper.GetStringValue(key);
                    
                    if (string.IsNullOrEmpty(value))
                    {
                        isConfigured = false;
                        return false;
                    }
                }
                
                foreach (var key in settingsIntKeys)
                {
                    try
                    {
                        var value = SettingsHelper.GetIntValue(key);
                        if (value < 0)
                        {
                            isConfigured = false;
                            return false;
                        }
                    }
                    catch (SettingsNoValueException)
                    {
                        isConfigured = false;
                        return false;
                    }
                }

                isConfigured = true;
                
                return true;
            }
        }

        public bool IsAuthorized
        {
            get
            {
                // Computed on every read, not cached. It is true only when both ShopId and
                // ShopSecret are non-empty in storage; values set through the properties but not
                // yet saved do not count.
                List<string> keysOfRequiredSettings = new List<string>();
                
                keysOfRequiredSettings.Add("ShopId");
                keysOfRequiredSettings.Add("ShopSecret");
                
                foreach (var key in keysOfRequiredSettings)
                {
                    var value = SettingsHelper.GetStringValue(key);
                    
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
