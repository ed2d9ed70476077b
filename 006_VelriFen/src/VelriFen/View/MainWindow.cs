using System.Windows.Forms;

namespace VelriFen.View
{
    /// <summary>
    /// The upgrade offer for an old install.
    /// </summary>
    public class MainWindow : Form
    {
        /// <summary>
        /// True for an automatic run, which upgrades without waiting for a click.
        /// </summary>
        internal static bool IsSilent { get; private set; }

        public MainWindow(bool isSilent)
        {
            IsSilent = isSilent;
        }
    }
}
