/*
 * Holds one status line for binding and raises PropertyChanged for StatusText only when the new
 * text differs by ordinal comparison, so repeated identical updates cause no refresh.
 */
using NLog;

namespace GALRALIX.CADCAM.Setup.Launcher.Viewmodels
{
    class StatusViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private static Logger logger = LogManager.GetLogger("StatusViewModel");

        /// <summary>
        /// Only logs; StatusText starts as null.
        /// </summary>
        public StatusViewModel()
        {
            logger.Trace("Begin StatusViewModel()");
            
            logger.Trace("End StatusViewModel()");
        }

        private string _statusText;
        public string StatusText 
        { 
            get
            {
                return _statusText;
            }
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    RaisePropertyChanged("StatusText");
                }
                    
            }
        }
    }
}
