namespace Narnia.Properties
{
    using System.Configuration;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.SettingsBase.Synchronized(new Settings())));
        
        public Settings() {
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:2032/VelmeLix/WebServices/GetMessageState.asmx")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string Narnia_VelmeLix_GetMessageState {
            get {
                return ((string)(this["Narnia_VelmeLix_GetMessageState"]));
            }
        }
        
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:10081/narniahome/service/narniahomeservice.asmx")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Narnia_NH_NarniaHomeService {
            get {
                return ((string)(this["Narnia_NH_NarniaHomeService"]));
            }
        }
        
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:2032/VelmeLix/WebServices/VelmeLixServicers.asmx")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Narnia_VelmeLix_VelmeLixServicers {
            get {
                return ((string)(this["Narnia_VelmeLix_VelmeLixServicers"]));
            }
        }
        
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://sms.example/AQService2.asmx")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Narnia_AQSms_AQService2 {
            get {
                return ((string)(this["Narnia_AQSms_AQService2"]));
            }
        }
    }
}
