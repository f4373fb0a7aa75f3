namespace DorriTix.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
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
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Data.DataTable tblfamilias
        {
            get
            {
                return ((global::System.Data.DataTable)(this["tblfamilias"]));
            }
            set
            {
                this["tblfamilias"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BasculaCOM
        {
            get
            {
                return ((string)(this["BasculaCOM"]));
            }
            set
            {
                this["BasculaCOM"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImpresoraTPV
        {
            get
            {
                return ((string)(this["ImpresoraTPV"]));
            }
            set
            {
                this["ImpresoraTPV"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImpresoraDOC
        {
            get
            {
                return ((string)(this["ImpresoraDOC"]));
            }
            set
            {
                this["ImpresoraDOC"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImpresoraBAR
        {
            get
            {
                return ((string)(this["ImpresoraBAR"]));
            }
            set
            {
                this["ImpresoraBAR"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImpresoraCocina
        {
            get
            {
                return ((string)(this["ImpresoraCocina"]));
            }
            set
            {
                this["ImpresoraCocina"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string licenciaURL
        {
            get
            {
                return ((string)(this["licenciaURL"]));
            }
            set
            {
                this["licenciaURL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string actuURL
        {
            get
            {
                return ((string)(this["actuURL"]));
            }
            set
            {
                this["actuURL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool swActu
        {
            get
            {
                return ((bool)(this["swActu"]));
            }
            set
            {
                this["swActu"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int diasLic
        {
            get
            {
                return ((int)(this["diasLic"]));
            }
            set
            {
                this["diasLic"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api-reservas.example")]
        public string URLReservas
        {
            get
            {
                return ((string)(this["URLReservas"]));
            }
            set
            {
                this["URLReservas"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ApiKeyReservas
        {
            get
            {
                return ((string)(this["ApiKeyReservas"]));
            }
            set
            {
                this["ApiKeyReservas"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ReservasLocalId
        {
            get
            {
                return ((int)(this["ReservasLocalId"]));
            }
            set
            {
                this["ReservasLocalId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string URLPanel
        {
            get
            {
                return ((string)(this["URLPanel"]));
            }
            set
            {
                this["URLPanel"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ApiKeyPanel
        {
            get
            {
                return ((string)(this["ApiKeyPanel"]));
            }
            set
            {
                this["ApiKeyPanel"] = value;
            }
        }
    }
}
