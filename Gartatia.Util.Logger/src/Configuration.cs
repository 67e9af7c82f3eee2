/*
 * Declares a configuration section, looked up under the name loggerConfigurationSection, whose
 * attributes mirror the logger switches. Instance fetches the section once and caches it; if the
 * section is absent, the field stays null and the lookup repeats on each get. Severity is kept as
 * the integer text of the flag value, and SeveritySet converts it both ways.
 */
using System;
using System.Configuration;

namespace Gartatia.Util.Logger
{
    public class Configuration : ConfigurationSection
    {

        private Configuration() { }
        private static Configuration _instance = null;
        public static Configuration Instance
        {
            get
            {
                if (_instance == null) _instance = (Configuration)ConfigurationManager.GetSection("loggerConfigurationSection");
                return _instance;
            }
        }

        /// <summary>
        /// IsRequired means the attribute must appear in the section element even though a default
        /// is given.
        /// </summary>
        [ConfigurationProperty("logPath", DefaultValue = @"C:\Log", IsRequired = true)]
        public string LogPath
        {
            get
            {
                return (string)this["logPath"];
            }
            set
            {
                this["logPath"] = value;
            }
        }

        /// <summary>
        /// The default "10" is 8 plus 2, that is Error and Information.
        /// </summary>
        [ConfigurationProperty("severity", DefaultValue = "10", IsRequired = false)]
        private string Severity
        {
            get
            {
                return (string)this["severity"];
            }
            set
            {
                this["severity"] = value;
            }
        }

        public Severity SeveritySet
        {
            get
            {
                // Convert.ToInt32 throws on text that is not a number; the cast itself does not
                // check that the bits match defined members.
                return (Severity)Convert.ToInt32(Severity);
            }
            set
            {
                // Stores the combined flags as a number, so Warning|Error is written as "12".
                Severity = ((int)value).ToString();
            }
        }

        [ConfigurationProperty("enableConsoleLog", DefaultValue = "false", IsRequired = false)]
        public bool EnableConsoleLog
        {
            get
            {
                return (bool)this["enableConsoleLog"];
            }
            set
            {
                this["enableConsoleLog"] = value;
            }
        }

        [ConfigurationProperty("enableDebugLog", DefaultValue = "false", IsRequired = false)]
        public bool EnableDebugLog
        {
            get
            {
                return (bool)this["enableDebugLog"];
            }
            set
            {
                this["enableDebugLog"] = value;
            }
        }

        [ConfigurationProperty("enableEventLog", DefaultValue = "false", IsRequired = false)]
        public bool EnableEventLog
        {
            get
            {
                return (bool)this["enableEventLog"];
            }
            set
            {
                this["enableEventLog"] = value;
            }
        }

        [ConfigurationProperty("enableXmlLog", DefaultValue = "false", IsRequired = false)]
        public bool EnableXmlLog
        {
            get
            {
                return (bool)this["enableXmlLog"];
            }
            set
            {
                this["enableXmlLog"] = value;
            }
        }

        [ConfigurationProperty("enableTxtLog", DefaultValue = "false", IsRequired = false)]
        public bool EnableTxtLog
        {
            get
            {
                return (bool)this["enableTxtLog"];
            }
            set
            {
                this["enableTxtLog"] = value;
            }
        }

        /// <summary>
        /// Sections loaded from a config file otherwise report read-only, and their indexer setters
        /// throw. Returning false lets the property setters change values in memory.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
