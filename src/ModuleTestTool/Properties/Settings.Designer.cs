namespace ModuleTestTool.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("FPC1021")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LastTestedProduct
        {
            get
            {
                return (string)(this["LastTestedProduct"]);
            }
            set
            {
                this["LastTestedProduct"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MassProduction")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ProductionMode
        {
            get
            {
                return (string)(this["ProductionMode"]);
            }
            set
            {
                this["ProductionMode"] = value;
            }
        }
    }
}
