/*
 * Holds the help window's title, body and close-button text, all read from the Launcher resources
 * at construction. It also exposes a lazily created CloseCommand that calls CloseAction, which the
 * view must set before the button is used.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace GALRALIX.CADCAM.Setup.Launcher.Viewmodels
{
    class HelpViewModel : ViewModelBase
    {
        public string Title { get; set; }
        public string HelpText { get; set; }
        public string ExitButtonText { get; set; }

        private ICommand _closeCommand;

        public HelpViewModel()
        {
            Title = Resources.Launcher.HELP_TITLE;
            HelpText = Resources.Launcher.HELP_TEXT;
            ExitButtonText = Resources.Launcher.EXIT_BUTTON_CONTENT;
        }

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new RelayCommand(closeWindow);
                }
                return _closeCommand;
            }
        }

        /// <summary>
        /// A null CloseAction makes the close command throw.
        /// </summary>
        public Action CloseAction { get; set; }

        private void closeWindow()
        {
            CloseAction();
        }

    }
}
