using System.Windows.Forms;

namespace EllaNex.TerminalInstaller
{
    /// <summary>
    /// List view that paints double-buffered, so its animated icons do not flicker.
    /// </summary>
    internal class NoFlickerListView : ListView
    {
        public NoFlickerListView()
        {
            // Set in the constructor, so every paint is buffered from the start.
            DoubleBuffered = true;
        }
    }
}
