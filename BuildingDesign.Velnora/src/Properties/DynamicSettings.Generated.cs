/*
 * Four read-only, application-scoped string settings are exposed through one shared instance. Each
 * property reads its value by key from the settings base class, which falls back to the default in
 * its attribute when configuration gives none.
 */
namespace BuildingDesign.Velnora.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Returns the single instance built during type initialization, so callers read settings
        /// without constructing anything.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope with no setter means these values change only through configuration,
        /// not at runtime from code.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ftp://localhost")]
        public string LuminairesDatabaseFtpPath {
            get {
                // The key must match the property name exactly; the base indexer resolves values
                // by that name.
                return ((string)(this["LuminairesDatabaseFtpPath"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string ImagesUrl {
            get {
                return ((string)(this["ImagesUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string TalratixUrl {
            get {
                return ((string)(this["TalratixUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string TalratixLdtUrl {
            get {
                return ((string)(this["TalratixLdtUrl"]));
            }
        }
        
        /// <summary>
        /// Instances built directly here are separate objects, not the synchronized one that
        /// Default returns.
        /// </summary>
        public Settings() {
        }
        
        /// <summary>
        /// The instance is wrapped by ApplicationSettingsBase.Synchronized, so all access through
        /// Default shares one thread-safe settings object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
    }
}
