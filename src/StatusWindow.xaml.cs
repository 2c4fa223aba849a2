using System.Windows;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public partial class StatusWindow : Window
    {
        public StatusWindow()
        {
            InitializeComponent();
            // x:Static cannot reach the internal resource class, so the title is set here.
            Title = Launcher.Resources.Launcher.CHECK_WINDOW_TITLE;
        }
    }
}
