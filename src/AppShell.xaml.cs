/*
 * Hosts the main page as the shell's single content route.
 */
namespace ConfiguratorMR2
{
    public partial class AppShell : Microsoft.Maui.Controls.Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
