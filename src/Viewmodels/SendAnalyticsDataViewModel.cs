/*
 * View model for a consent window about setup analytics, showing an RTF document with decline and
 * accept buttons whose captions come from the resources. Button1Command (decline) calls
 * TryDeleteAnalyticsJson, and Button2Command (accept) calls SetAnalyticsParticipation. Both calls
 * go to the SetupAnalytics instance resolved from the service locator, and each button then closes
 * the window through CloseAction. The service locator must therefore know SetupAnalytics before
 * either button is pressed. Closing the window another way triggers neither call, because the
 * ClosingCommand handler is empty.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GALRALIX.CADCAM.Setup.Analytics;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using NLog;

namespace GALRALIX.CADCAM.Setup.Launcher.Viewmodels
{
    class SendAnalyticsDataViewModel : ViewModelBase
    {
        private static Logger logger = LogManager.GetLogger("SendAnalyticsDataViewModel");

        public Action CloseAction { get; set; }

        #region public properties

        private string title = Resources.Launcher.SENDANALYTICSDATA_WINDOW_TITLE;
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

        private string sendAnalyticsDataLabel = Resources.Launcher.SENDANALYTICSDATA_WINDOW_LABEL;
        public string SendAnalyticsDataLabel
        {
            get
            {
                return this.sendAnalyticsDataLabel;
            }
            set
            {
                if (this.sendAnalyticsDataLabel != value)
                {
                    this.sendAnalyticsDataLabel = value;
                    this.RaisePropertyChanged("SendAnalyticsDataLabel");
                }
            }
        }

        /// <summary>
        /// Raw RTF text from the LauncherSys resources; its setter raises PropertyChanged even when
        /// the value is unchanged, unlike the caption setters.
        /// </summary>
        private string document = Resources.LauncherSys.SETUP_ANALYTICS_RTF;
        public string Document
        {
            get
            {
                return this.document;
            }
            set
            {
                this.document = value;
                this.RaisePropertyChanged("Document");
            }
        }

        private string button1Text = Resources.Launcher.DECLINE_BUTTON_TEXT;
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
        /// Both visibility fields start at Visibility.Visible, the enum's zero value, and their
        /// setters raise PropertyChanged on every assignment.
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

        private string button2Text = Resources.Launcher.ACCEPT_BUTTON_TEXT;
        public string Button2Text
        {
            get
            {
                return this.button2Text;
            }
            set
            {
                if (this.button2Text != value)
                {
                    this.button2Text = value;
                    this.RaisePropertyChanged("Button2Text");
                }
            }
        }

        Visibility button2Visibility;
        public Visibility Button2Visibility
        {
            get
            {
                return this.button2Visibility;
            }
            set
            {
                this.button2Visibility = value;
                this.RaisePropertyChanged("Button2Visibility");
            }
        }

        #endregion public properties

        #region user interaction and activity properties

        /// <summary>
        /// Receives the Closing event's CancelEventArgs; onClosing leaves Cancel unset, so the
        /// window can close without either analytics call being made.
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

            // Assigning a command replaces the lazy default closeWindow command and raises
            // PropertyChanged for rebinding.
            set
            {
                this.button1Command = value;
                this.RaisePropertyChanged("Button1Command");
            }
        }

        ICommand button2Command;
        public ICommand Button2Command
        {
            get
            {
                if (this.button2Command == null)
                {
                    this.button2Command = new RelayCommand(this.acceptSetupAnalytics);
                }

                return this.button2Command;
            }

            // Replaces and notifies in the same way as Button1Command; once a command is assigned,
            // this property no longer reaches acceptSetupAnalytics.
            set
            {
                this.button2Command = value;
                this.RaisePropertyChanged("Button2Command");
            }
        }

        #endregion user interaction and activity properties

        #region constructor

        public SendAnalyticsDataViewModel()
        {
            logger.Trace("Begin SendAnalyticsDataViewModel()");
            
            logger.Trace("End SendAnalyticsDataViewModel()");
        }

        #endregion constructor
        /// <summary>
        /// Decline path: the JSON cleanup runs before CloseAction, so if resolving or calling
        /// SetupAnalytics throws, the window stays open.
        /// </summary>
        private void closeWindow()
        {
            // GetInstance throws if no SetupAnalytics is registered with the locator.
            ServiceLocator.Current.GetInstance<SetupAnalytics>().TryDeleteAnalyticsJson();
            CloseAction();
        }

        private void onClosing(CancelEventArgs eventArgs)
        {
           
        }

        /// <summary>
        /// Accept path, in the same order as closeWindow: participation is set before closing, so a
        /// null CloseAction throws only after that call has already run.
        /// </summary>
        private void acceptSetupAnalytics()
        {
            ServiceLocator.Current.GetInstance<SetupAnalytics>().SetAnalyticsParticipation();
            CloseAction();
        }
    }
}
