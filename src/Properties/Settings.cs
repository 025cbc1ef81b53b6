using System;
using System.Configuration;

namespace PerfmonImportExport.Properties {
    /// <summary>
    /// The user's settings, kept between starts of the program.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {

        private static Settings defaultInstance = ( Settings ) Synchronized ( new Settings () );

        public static Settings Default {
            get { return defaultInstance; }
        }

        // Shown in the SQL Connection box on start, stored from it on closing.
        [UserScopedSetting ()]
        [DefaultSettingValue ( "" )]
        public String ConnectionString {
            get { return ( String ) this ["ConnectionString"]; }
            set { this ["ConnectionString"] = value; }
        }
    }
}
