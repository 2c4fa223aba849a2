using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using Viewmodels = GALRALIX.CADCAM.Setup.Launcher.Viewmodels;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public partial class SendAnalyticsDataWindow : Window
    {
        public SendAnalyticsDataWindow()
        {
            InitializeComponent();
            // A RichTextBox has no bindable RTF property, so the view model's document is loaded
            // here once App has set the DataContext.
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is Viewmodels.SendAnalyticsDataViewModel viewModel)
                {
                    TextRange range = new TextRange(documentBox.Document.ContentStart, documentBox.Document.ContentEnd);
                    using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(viewModel.Document)))
                    {
                        range.Load(stream, DataFormats.Rtf);
                    }
                }
            };
        }
    }
}
