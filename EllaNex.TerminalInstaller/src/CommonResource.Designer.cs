namespace EllaNex.TerminalInstaller
{
    using System.Resources;

    /// <summary>
    /// Strings of CommonResource.resx.
    /// </summary>
    internal class CommonResource
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("EllaNex.TerminalInstaller.CommonResource", typeof(CommonResource).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string ARM_AUX { get { return ResourceManager.GetString("ARM_AUX"); } }
        internal static string ARM_BASE { get { return ResourceManager.GetString("ARM_BASE"); } }
        internal static string ARM_BOOT { get { return ResourceManager.GetString("ARM_BOOT"); } }
        internal static string AVR_APPL { get { return ResourceManager.GetString("AVR_APPL"); } }
        internal static string AVR_BOOT { get { return ResourceManager.GetString("AVR_BOOT"); } }
        internal static string AVR_EMS { get { return ResourceManager.GetString("AVR_EMS"); } }
        internal static string AlreadyPresent { get { return ResourceManager.GetString("AlreadyPresent"); } }
        internal static string Computer { get { return ResourceManager.GetString("Computer"); } }
        internal static string Connected { get { return ResourceManager.GetString("Connected"); } }
        internal static string ConnectedTo { get { return ResourceManager.GetString("ConnectedTo"); } }
        internal static string DSP_APPL { get { return ResourceManager.GetString("DSP_APPL"); } }
        internal static string DSP_BOOT { get { return ResourceManager.GetString("DSP_BOOT"); } }
        internal static string DSP_CONF { get { return ResourceManager.GetString("DSP_CONF"); } }
        internal static string DeleteAll { get { return ResourceManager.GetString("DeleteAll"); } }
        internal static string Disconnected { get { return ResourceManager.GetString("Disconnected"); } }
        internal static string Export { get { return ResourceManager.GetString("Export"); } }
        internal static string FILE_SYS { get { return ResourceManager.GetString("FILE_SYS"); } }
        internal static string Failed { get { return ResourceManager.GetString("Failed"); } }
        internal static string GPRS1Registration { get { return ResourceManager.GetString("GPRS1Registration"); } }
        internal static string GPRS1SignalStrength { get { return ResourceManager.GetString("GPRS1SignalStrength"); } }
        internal static string GPRS2Registration { get { return ResourceManager.GetString("GPRS2Registration"); } }
        internal static string GPRS2SignalStrength { get { return ResourceManager.GetString("GPRS2SignalStrength"); } }
        internal static string GPSFix { get { return ResourceManager.GetString("GPSFix"); } }
        internal static string GPSSatellites { get { return ResourceManager.GetString("GPSSatellites"); } }
        internal static string IDPRegistration { get { return ResourceManager.GetString("IDPRegistration"); } }
        internal static string IDPSignalStrength { get { return ResourceManager.GetString("IDPSignalStrength"); } }
        internal static string InstallCompleted { get { return ResourceManager.GetString("InstallCompleted"); } }
        internal static string InstallCompletedIn { get { return ResourceManager.GetString("InstallCompletedIn"); } }
        internal static string Installing { get { return ResourceManager.GetString("Installing"); } }
        internal static string LoadCancelled { get { return ResourceManager.GetString("LoadCancelled"); } }
        internal static string LoadCompleted { get { return ResourceManager.GetString("LoadCompleted"); } }
        internal static string LoadCompletedIn { get { return ResourceManager.GetString("LoadCompletedIn"); } }
        internal static string LoadFailed { get { return ResourceManager.GetString("LoadFailed"); } }
        internal static string Loaded { get { return ResourceManager.GetString("Loaded"); } }
        internal static string Loading { get { return ResourceManager.GetString("Loading"); } }
        internal static string LoadingPackage { get { return ResourceManager.GetString("LoadingPackage"); } }
        internal static string LoadingTime { get { return ResourceManager.GetString("LoadingTime"); } }
        internal static string LoadingType { get { return ResourceManager.GetString("LoadingType"); } }
        internal static string LocalTime { get { return ResourceManager.GetString("LocalTime"); } }
        internal static string MobileID { get { return ResourceManager.GetString("MobileID"); } }
        internal static string MobileIDis { get { return ResourceManager.GetString("MobileIDis"); } }
        internal static string Notes { get { return ResourceManager.GetString("Notes"); } }
        internal static string PackageFile { get { return ResourceManager.GetString("PackageFile"); } }
        internal static string PackageMD5 { get { return ResourceManager.GetString("PackageMD5"); } }
        internal static string Pending { get { return ResourceManager.GetString("Pending"); } }
        internal static string PortNotAvailable { get { return ResourceManager.GetString("PortNotAvailable"); } }
        internal static string ProtocolError { get { return ResourceManager.GetString("ProtocolError"); } }
        internal static string ResetDetected { get { return ResourceManager.GetString("ResetDetected"); } }
        internal static string SessionLog { get { return ResourceManager.GetString("SessionLog"); } }
        internal static string StartCancelled { get { return ResourceManager.GetString("StartCancelled"); } }
        internal static string StartCompleted { get { return ResourceManager.GetString("StartCompleted"); } }
        internal static string StartCompletedIn { get { return ResourceManager.GetString("StartCompletedIn"); } }
        internal static string StartFailed { get { return ResourceManager.GetString("StartFailed"); } }
        internal static string Starting { get { return ResourceManager.GetString("Starting"); } }
        internal static string StartingTime { get { return ResourceManager.GetString("StartingTime"); } }
        internal static string String1 { get { return ResourceManager.GetString("String1"); } }
        internal static string Timeout { get { return ResourceManager.GetString("Timeout"); } }
        internal static string User { get { return ResourceManager.GetString("User"); } }
        internal static string Verified { get { return ResourceManager.GetString("Verified"); } }
        internal static string VerifyCancelled { get { return ResourceManager.GetString("VerifyCancelled"); } }
        internal static string VerifyCompleted { get { return ResourceManager.GetString("VerifyCompleted"); } }
        internal static string VerifyCompletedIn { get { return ResourceManager.GetString("VerifyCompletedIn"); } }
        internal static string VerifyCompletedX { get { return ResourceManager.GetString("VerifyCompletedX"); } }
        internal static string VerifyFailed { get { return ResourceManager.GetString("VerifyFailed"); } }
        internal static string VerifyFailedX { get { return ResourceManager.GetString("VerifyFailedX"); } }
        internal static string VerifyStartingX { get { return ResourceManager.GetString("VerifyStartingX"); } }
        internal static string Verifying { get { return ResourceManager.GetString("Verifying"); } }
        internal static string VerifyingTime { get { return ResourceManager.GetString("VerifyingTime"); } }
        internal static string WrongState { get { return ResourceManager.GetString("WrongState"); } }
    }
}
