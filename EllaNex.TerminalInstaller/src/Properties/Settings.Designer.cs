namespace EllaNex.TerminalInstaller.Properties
{
    using System;
    using System.Configuration;

    /// <summary>
    /// Settings of the Terminal Installer: the user's, and the deployment's (application scope, in the config file).
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Port { get { return ((string)(this["Port"])); } set { this["Port"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PackageDirectory { get { return ((string)(this["PackageDirectory"])); } set { this["PackageDirectory"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PackageFile { get { return ((string)(this["PackageFile"])); } set { this["PackageFile"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowHistory { get { return ((bool)(this["ShowHistory"])); } set { this["ShowHistory"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowLog { get { return ((bool)(this["ShowLog"])); } set { this["ShowLog"] = value; } }

        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime AssemblyDate { get { return ((DateTime)(this["AssemblyDate"])); } set { this["AssemblyDate"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ManualLoad { get { return ((bool)(this["ManualLoad"])); } set { this["ManualLoad"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ManualVerify { get { return ((bool)(this["ManualVerify"])); } set { this["ManualVerify"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ManualStart { get { return ((bool)(this["ManualStart"])); } set { this["ManualStart"] = value; } }

        [UserScopedSetting, DefaultSettingValue("115200")]
        public int LoadBaud { get { return ((int)(this["LoadBaud"])); } set { this["LoadBaud"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BootPassword { get { return ((string)(this["BootPassword"])); } set { this["BootPassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string OptionsPassword { get { return ((string)(this["OptionsPassword"])); } set { this["OptionsPassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool VerifyEnable { get { return ((bool)(this["VerifyEnable"])); } set { this["VerifyEnable"] = value; } }

        [UserScopedSetting, DefaultSettingValue("300")]
        public int VerifyLimitSeconds { get { return ((int)(this["VerifyLimitSeconds"])); } set { this["VerifyLimitSeconds"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool VerifyRegistration { get { return ((bool)(this["VerifyRegistration"])); } set { this["VerifyRegistration"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifySignal { get { return ((bool)(this["VerifySignal"])); } set { this["VerifySignal"] = value; } }

        [UserScopedSetting, DefaultSettingValue("40")]
        public decimal VerifySignalLevel { get { return ((decimal)(this["VerifySignalLevel"])); } set { this["VerifySignalLevel"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifyFix { get { return ((bool)(this["VerifyFix"])); } set { this["VerifyFix"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifySatellite { get { return ((bool)(this["VerifySatellite"])); } set { this["VerifySatellite"] = value; } }

        [UserScopedSetting, DefaultSettingValue("4")]
        public int VerifySatelliteCount { get { return ((int)(this["VerifySatelliteCount"])); } set { this["VerifySatelliteCount"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifyGprs1Registration { get { return ((bool)(this["VerifyGprs1Registration"])); } set { this["VerifyGprs1Registration"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifyGprs1Signal { get { return ((bool)(this["VerifyGprs1Signal"])); } set { this["VerifyGprs1Signal"] = value; } }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int VerifyGprs1SignalLevel { get { return ((int)(this["VerifyGprs1SignalLevel"])); } set { this["VerifyGprs1SignalLevel"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string VerifyGprs1Apn { get { return ((string)(this["VerifyGprs1Apn"])); } set { this["VerifyGprs1Apn"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifyGprs2Registration { get { return ((bool)(this["VerifyGprs2Registration"])); } set { this["VerifyGprs2Registration"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerifyGprs2Signal { get { return ((bool)(this["VerifyGprs2Signal"])); } set { this["VerifyGprs2Signal"] = value; } }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int VerifyGprs2SignalLevel { get { return ((int)(this["VerifyGprs2SignalLevel"])); } set { this["VerifyGprs2SignalLevel"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string VerifyGprs2Apn { get { return ((string)(this["VerifyGprs2Apn"])); } set { this["VerifyGprs2Apn"] = value; } }

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string Title { get { return ((string)(this["Title"])); } }

        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int VersionMajor { get { return ((int)(this["VersionMajor"])); } }

        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int VersionMinor { get { return ((int)(this["VersionMinor"])); } }

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool OptionsDisable { get { return ((bool)(this["OptionsDisable"])); } }
    }
}
