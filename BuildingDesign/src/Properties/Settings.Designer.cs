namespace BuildingDesign.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "" +
        "16.4.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseXMLRecentFileDataSource {
            get {
                return ((bool)(this["UseXMLRecentFileDataSource"]));
            }
            set {
                this["UseXMLRecentFileDataSource"] = value;
            }
        }
        
        /// <summary>
        /// The FTP server of the installations, the updates and the welcome messages.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ftp://localhost")]
        public string InstallationsFtpPath {
            get {
                return ((string)(this["InstallationsFtpPath"]));
            }
        }
        
        /// <summary>
        /// The FTP server of the images.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ftp://localhost")]
        public string ImagesFtpPath {
            get {
                return ((string)(this["ImagesFtpPath"]));
            }
        }
        
        /// <summary>
        /// The web address of the images of the plugins, one folder for each application.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string ImagesUrl {
            get {
                return ((string)(this["ImagesUrl"]));
            }
        }
        
        /// <summary>
        /// The web address under which the server data of the updates lie, one folder for each application.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string RemoteDataUrl {
            get {
                return ((string)(this["RemoteDataUrl"]));
            }
        }
        
        /// <summary>
        /// The address the bug reports and the sessions are sent to.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string BugReportEndpoint {
            get {
                return ((string)(this["BugReportEndpoint"]));
            }
        }
        
        /// <summary>
        /// The web address of the OpenStreetMap map data service the map of the surroundings is read from.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string MapDataUrl {
            get {
                return ((string)(this["MapDataUrl"]));
            }
        }
        
        /// <summary>
        /// The web address of the OpenStreetMap search service addresses are looked up with.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string GeocodingUrl {
            get {
                return ((string)(this["GeocodingUrl"]));
            }
        }
        
        /// <summary>
        /// The web address of the Bing Maps locations service.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string BingMapsUrl {
            get {
                return ((string)(this["BingMapsUrl"]));
            }
        }
    }
}
