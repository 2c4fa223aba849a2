/*
 * View model for a restart window whose title, info text and single button caption start from the
 * Launcher resources. Text setters raise PropertyChanged only on a real change, while
 * Button1Visibility and Button1Command raise it on every set. Button1Command defaults to calling
 * CloseAction, and ClosingCommand routes the window's closing event to a handler that never
 * cancels it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NLog;

namespace GALRALIX.CADCAM.Setup.Launcher.Viewmodels
{
    class RestartViewModel : ViewModelBase
    {
        private static Logger logger = LogManager.GetLogger("RestartViewModel");

        public Action CloseAction { get; set; }

        #region public properties

        /// <summary>
        /// Field initialisers run before the constructor body, so bindings see resource text from
        /// the start.
        /// </summary>
        private string title = Resources.Launcher.RESTART_WINDOW_TITLE;
        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        private string infoText = Resources.Launcher.RESTART_WINDOW_REBOOT_INFOTEXT;
        public string InfoText
        {
            get
            {
                return this.infoText;
            }
            set
            {
                if (this.infoText != value)
                {
                    this.infoText = value;
                    this.RaisePropertyChanged("InfoText");
                }
            }
        }

        private string button1Text = Resources.Launcher.REBOOT_BUTTON_CONTENT;
        public string Button1Text
        {
            get
            {
                return this.button1Text;
            }
            set
            {
                if (this.button1Text != value)
                {
                    this.button1Text = value;
                    this.RaisePropertyChanged("Button1Text");
                }
            }
        }

        /// <summary>
        /// Starts at Visibility.Visible, the enum's zero value, so the button shows until something
        /// hides it.
        /// </summary>
        Visibility button1Visibility;
        public Visibility Button1Visibility
        {
            get
            {
                return this.button1Visibility;
            }
            set
            {
                this.button1Visibility = value;
                this.RaisePropertyChanged("Button1Visibility");
            }
        }

        #endregion public properties

        #region user interaction and activity properties

        /// <summary>
        /// Takes the CancelEventArgs of the window's Closing event; onClosing never sets Cancel, so
        /// this handler does not stop the close.
        /// </summary>
        ICommand closingCommand;
        public ICommand ClosingCommand
        {
            get
            {
                if (this.closingCommand == null)
                {
                    this.closingCommand = new RelayCommand<CancelEventArgs>(this.onClosing);
                }

                return this.closingCommand;
            }
        }

        ICommand button1Command;
        public ICommand Button1Command
        {
            get
            {
                if (this.button1Command == null)
                {
                    this.button1Command = new RelayCommand(this.closeWindow);
                }

                return this.button1Command;
            }

            // A command assigned here overrides the lazy default and raises PropertyChanged so a
            // bound button rebinds to it.
            set
            {
                this.button1Command = value;
                this.RaisePropertyChanged("Button1Command");
            }
        }

        #endregion user interaction and activity properties

        #region constructor

        /// <summary>
        /// Only logs; all state comes from field initialisers.
        /// </summary>
        public RestartViewModel()
        {
            logger.Trace("Begin RestartViewModel()");
            
            logger.Trace("End RestartViewModel()");
        }

        #endregion constructor

        /// <summary>
        /// Requires the view to have set CloseAction first.
        /// </summary>
        private void closeWindow()
        {
            CloseAction();
        }

        private void onClosing(CancelEventArgs eventArgs)
        {
        }

    }
}
