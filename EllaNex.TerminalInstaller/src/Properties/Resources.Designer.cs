namespace EllaNex.TerminalInstaller.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// Images of Resources.resx (blank placeholders).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("EllaNex.TerminalInstaller.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap Connect { get { return ((Bitmap)(ResourceManager.GetObject("Connect"))); } }
        internal static Bitmap Disconnect { get { return ((Bitmap)(ResourceManager.GetObject("Disconnect"))); } }
        internal static Bitmap Options { get { return ((Bitmap)(ResourceManager.GetObject("Options"))); } }
        internal static Bitmap Install { get { return ((Bitmap)(ResourceManager.GetObject("Install"))); } }
        internal static Bitmap Load { get { return ((Bitmap)(ResourceManager.GetObject("Load"))); } }
        internal static Bitmap Verify { get { return ((Bitmap)(ResourceManager.GetObject("Verify"))); } }
        internal static Bitmap Start { get { return ((Bitmap)(ResourceManager.GetObject("Start"))); } }
        internal static Bitmap Cancel { get { return ((Bitmap)(ResourceManager.GetObject("Cancel"))); } }
    }
}
