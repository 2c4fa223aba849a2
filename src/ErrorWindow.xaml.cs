using System.Windows;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public partial class ErrorWindow : Window
    {
        public ErrorWindow()
        {
            InitializeComponent();
            // x:Static cannot reach the internal resource class, so the title is set here.
            Title = Launcher.Resources.Launcher.ERROR_WINDOW_TITLE;
        }
    }
}
