/*
 * Holds per-user settings for a debug switch, a high and a low temperature threshold, and the
 * position and size of a log window. All of them are reached through one shared Default instance.
 * Each property reads or writes the base class's value store under its own name and casts the
 * stored object to the declared type. The DefaultSettingValue strings give the values used until
 * the user's own values are saved.
 */
namespace Origa2.Properties {
    /// <summary>
    /// User-scoped settings: Debug, the temperature alarm thresholds and the log window geometry.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the single instance in a thread-safe wrapper, so threads sharing
        /// Default can read and write its values.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Debug {
            get {
                // The cast relies on the stored value being a bool; the default text "False" is
                // converted to that type when it is first read.
                return ((bool)(this["Debug"]));
            }
            set {
                this["Debug"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double TempThresholdHigh {
            get {
                return ((double)(this["TempThresholdHigh"]));
            }
            set {
                // A set only changes the in-memory value; the value persists for the user once
                // Save is called on the settings.
                this["TempThresholdHigh"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-40")]
        public double TempThresholdLow {
            // Defaults to -40, below the high threshold's default of 100.
            get {
                return ((double)(this["TempThresholdLow"]));
            }
            set {
                this["TempThresholdLow"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double LogWindowTop {
            get {
                return ((double)(this["LogWindowTop"]));
            }
            set {
                this["LogWindowTop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double LogWindowLeft {
            get {
                return ((double)(this["LogWindowLeft"]));
            }
            set {
                this["LogWindowLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("400")]
        public double LogWindowHeight {
            get {
                // Together with the width below, the defaults give a 600 by 400 window placed at
                // top 0 and left 0.
                return ((double)(this["LogWindowHeight"]));
            }
            set {
                this["LogWindowHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("600")]
        public double LogWindowWidth {
            get {
                return ((double)(this["LogWindowWidth"]));
            }
            set {
                this["LogWindowWidth"] = value;
            }
        }
    }
}
