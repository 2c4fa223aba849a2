/*
 * Supplies the text for an error window. The constructor maps an ErrorReason to a localized
 * message from the Launcher resources and sets the exit button caption. CloseCommand hands closing
 * back to the view through CloseAction.
 */
using System;
using System.Windows.Input;
using GALRALIX.CADCAM.Setup.Launcher.Enums;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace GALRALIX.CADCAM.Setup.Launcher.Viewmodels
{
    class ErrorViewModel : ViewModelBase
    {
        /// <summary>
        /// The constructor sets none of Title, ProductText or CanClose; they keep their defaults
        /// unless assigned from outside.
        /// </summary>
        public bool CanClose { get; set; }
        public string Title { get; set; }
        public string ErrorText { get; set; }
        public string ProductText { get; set; }
        public string ExitButtonText { get; set; }

        private ICommand _closeCommand;

        public ErrorViewModel(ErrorReason errortype)
        {
            ExitButtonText = Resources.Launcher.EXIT_BUTTON_CONTENT;

            switch (errortype)
            {
                case ErrorReason.StartedFromUNCPath:
                    ErrorText = Resources.Launcher.STARTED_FROM_UNC_PATH;
                    break;
                case ErrorReason.InsufficientRights:
                    ErrorText = Resources.Launcher.STARTED_WITHOUT_ADMIN_RIGHTS;
                    break;
                case ErrorReason.MissingWin10:
                    ErrorText = Resources.Launcher.NO_WINDOWS_10_OS;
                    break;
                case ErrorReason.UnsupportedOSVersion:
                    ErrorText = Resources.Launcher.OPERATINGSYSTEM_VERSION_NOT_SUPPORTED;
                    break;
                case ErrorReason.Windows7RTM:
                    ErrorText = Resources.Launcher.WINDOWS_7_RTM_VERSION;
                    break;
                case ErrorReason.PrerequisitesError:
                    ErrorText = Resources.Launcher.PREREQUISITES_FAILED;
                    break;
                case ErrorReason.VerificationError:
                    ErrorText = Resources.Launcher.VERIFICATION_FAILED;
                    break;
                case ErrorReason.InstallSpaceShortage:
                    // The resource text is formatted with CheckModel.INSTALLSPACE_MB, and the
                    // cache case below does the same with CACHESPACE_MB.
                    ErrorText = string.Format(Resources.Launcher.INSTALL_SPACE_SHORTAGE, CheckModel.INSTALLSPACE_MB);
                    break;
                case ErrorReason.CacheSpaceShortage:
                    ErrorText = string.Format(Resources.Launcher.PACKAGE_CACHE_SHORTAGE, CheckModel.CACHESPACE_MB);
                    break;
                default:
                    // Reasons without a case fall through to this fixed, unlocalized text instead
                    // of throwing.
                    ErrorText = "ErrorReason is not implemented!";
                    break;
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards, so bindings always see the same command
        /// instance.
        /// </summary>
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
        /// The view must assign this before the command runs; invoking it while null throws
        /// NullReferenceException.
        /// </summary>
        public Action CloseAction { get; set; }

        private void closeWindow()
        {
            CloseAction();
        }
    }
}
