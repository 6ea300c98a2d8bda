using MireBex.CustomControl;

namespace MireBex.Pro
{
    /// <summary>
    /// Modal dialog shown when a license check requires action: a registration reminder
    /// or an expired trial. The page itself lives in LicenseSection.
    /// </summary>
    public partial class LicenseDialog : DialogWindow
    {
        public LicenseDialog()
        {
            InitializeComponent();
            Section.UseInDialog();
            // Closes the dialog with a positive result as soon as activation succeeds; closing it
            // any other way counts as not activated.
            Section.Activated += (s, e) => Accept();
        }
    }
}
