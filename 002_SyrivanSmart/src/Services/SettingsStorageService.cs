/*
 * Exposes app settings as typed static properties backed by Application.Current.Properties, and
 * each getter returns a default when its key is absent. Setters only change the dictionary, and
 * Commit saves it through SavePropertiesAsync. Each getter casts the stored object directly, so a
 * value of another type under the same key makes the cast throw. Application.Current must exist
 * before any setting is read or written.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syrivan.Smart.Localization;

namespace Syrivan.Smart.Services
{
    public static class SettingsStorageService
    {
        public static Guid? DefaultZone
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("DefaultZone"))
                {
                    // Returns null both when the key is missing and when null was stored, because
                    // assigning null still stores the key.
                    return (Guid?)Application.Current.Properties["DefaultZone"];
                }
                return null;
            }
            set
            {
                Application.Current.Properties["DefaultZone"] = value;
            }
        }

        public static string Language
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("Language"))
                {
                    return (string)Application.Current.Properties["Language"];
                }
                // Returns this marker string, not null, when no language has been stored.
                return "(Default)";
            }
            set
            {
                Application.Current.Properties["Language"] = value;
            }
        }

        public static bool IsAdvancedMode
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsAdvancedMode"))
                {
                    return (bool)Application.Current.Properties["IsAdvancedMode"];
                }
                return false;
            }
            set
            {
                Application.Current.Properties["IsAdvancedMode"] = value;
            }
        }

        public static bool IsLoggingEnabled
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsLoggingEnabled"))
                {
                    return (bool)Application.Current.Properties["IsLoggingEnabled"];
                }
                return false;
            }
            set
            {
                Application.Current.Properties["IsLoggingEnabled"] = value;
            }
        }

        /// <summary>
        /// Raised with a null sender and null arguments on every assignment of IsDebugEnabled, even
        /// when the value is unchanged; no other setting in this class raises an event.
        /// </summary>
        public static event EventHandler IsDebugEnabledChanged;

        public static bool IsDebugEnabled
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsDebugEnabled"))
                {
                    return (bool)Application.Current.Properties["IsDebugEnabled"];
                }
                return false;
            }
            set
            {
                Application.Current.Properties["IsDebugEnabled"] = value;
                // Raised after the dictionary is updated, so handlers that read IsDebugEnabled see
                // the new value.
                IsDebugEnabledChanged?.Invoke(null, null);
            }
        }

        public static bool IsProxyConnectionStateValidationEnabled
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsProxyConnectionStateValidationEnabled"))
                {
                    return (bool)Application.Current.Properties["IsProxyConnectionStateValidationEnabled"];
                }
                return false;
            }
            set
            {
                Application.Current.Properties["IsProxyConnectionStateValidationEnabled"] = value;
            }
        }

        public static bool IsFastOtaFirmwareUpgradeEnabled
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsFastOtaFirmwareUpgradeEnabled"))
                {
                    return (bool)Application.Current.Properties["IsFastOtaFirmwareUpgradeEnabled"];
                }
                // With no stored choice the default depends on the platform: true on Android, and
                // false on iOS and on any other platform.
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        return true;
                    case Device.iOS:
                        return false;
                    default:
                        return false;
                }
            }
            set
            {
                Application.Current.Properties["IsFastOtaFirmwareUpgradeEnabled"] = value;
            }
        }

        public static bool IsUseBluetooth5IfAvailableEnabled
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("IsUseBluetooth5IfAvailableEnabled"))
                {
                    return (bool)Application.Current.Properties["IsUseBluetooth5IfAvailableEnabled"];
                }
                // Unlike the other flags, this one defaults to true when unset.
                return true;
            }
            set
            {
                Application.Current.Properties["IsUseBluetooth5IfAvailableEnabled"] = value;
            }
        }

        /// <summary>
        /// Saves the whole Properties dictionary, including every setting changed through the
        /// setters since the last save.
        /// </summary>
        public static async Task Commit()
        {
            await Application.Current.SavePropertiesAsync();
        }
    }
}
