using System;
using GALRALIX.CADCAM.Setup.Launcher.Enums;
using GALRALIX.CADCAM.Setup.Launcher.Viewmodels;
using Xunit;
using Launcher = GALRALIX.CADCAM.Setup.Launcher.Resources.Launcher;

namespace SetupLauncher.Tests
{
    public class ViewModelTests
    {
        [Theory]
        [InlineData(ErrorReason.StartedFromUNCPath, "STARTED_FROM_UNC_PATH")]
        [InlineData(ErrorReason.InsufficientRights, "STARTED_WITHOUT_ADMIN_RIGHTS")]
        [InlineData(ErrorReason.MissingWin10, "NO_WINDOWS_10_OS")]
        [InlineData(ErrorReason.UnsupportedOSVersion, "OPERATINGSYSTEM_VERSION_NOT_SUPPORTED")]
        [InlineData(ErrorReason.Windows7RTM, "WINDOWS_7_RTM_VERSION")]
        [InlineData(ErrorReason.PrerequisitesError, "PREREQUISITES_FAILED")]
        [InlineData(ErrorReason.VerificationError, "VERIFICATION_FAILED")]
        [InlineData(ErrorReason.InstallSpaceShortage, "INSTALL_SPACE_SHORTAGE")]
        [InlineData(ErrorReason.CacheSpaceShortage, "PACKAGE_CACHE_SHORTAGE")]
        public void ErrorViewModelShowsTheTextOfItsReasonAndCloses(ErrorReason reason, string resource)
        {
            ErrorViewModel viewModel = new ErrorViewModel(reason);
            bool closed = false;
            viewModel.CloseAction = () => closed = true;

            Assert.Equal(Launcher.ResourceManager.GetString(resource), viewModel.ErrorText);
            Assert.False(string.IsNullOrEmpty(viewModel.ErrorText));
            Assert.Equal("EXIT", viewModel.ExitButtonText);
            viewModel.CloseCommand.Execute(null);
            Assert.True(closed);
        }

        [Fact]
        public void HelpViewModelShowsTheHelpTexts()
        {
            HelpViewModel viewModel = new HelpViewModel();

            Assert.Equal("About this..", viewModel.Title);
            Assert.StartsWith("This installation program will perform a series of checks", viewModel.HelpText);
        }
    }
}
