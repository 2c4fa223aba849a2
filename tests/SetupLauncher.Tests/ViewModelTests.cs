/*
 * Tests launcher view models. One theory checks that each ErrorReason shows its resource text,
 * formatted with a size where one is given, and that the view model shows the exit label and runs
 * its close action. One fact checks the help title and the start of the help text.
 */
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
        [InlineData(ErrorReason.StartedFromUNCPath, "STARTED_FROM_UNC_PATH", null)]
        [InlineData(ErrorReason.InsufficientRights, "STARTED_WITHOUT_ADMIN_RIGHTS", null)]
        [InlineData(ErrorReason.MissingWin10, "NO_WINDOWS_10_OS", null)]
        [InlineData(ErrorReason.UnsupportedOSVersion, "OPERATINGSYSTEM_VERSION_NOT_SUPPORTED", null)]
        [InlineData(ErrorReason.Windows7RTM, "WINDOWS_7_RTM_VERSION", null)]
        [InlineData(ErrorReason.PrerequisitesError, "PREREQUISITES_FAILED", null)]
        [InlineData(ErrorReason.VerificationError, "VERIFICATION_FAILED", null)]
        [InlineData(ErrorReason.InstallSpaceShortage, "INSTALL_SPACE_SHORTAGE", "8192")]
        [InlineData(ErrorReason.CacheSpaceShortage, "PACKAGE_CACHE_SHORTAGE", "4096")]
        public void ErrorViewModelShowsTheTextOfItsReasonAndCloses(ErrorReason reason, string resource, string size)
        {
            ErrorViewModel viewModel = new ErrorViewModel(reason);
            bool closed = false;
            // The close action is set before CloseCommand runs, so the flag shows whether the
            // command called it.
            viewModel.CloseAction = () => closed = true;

            string text = Launcher.ResourceManager.GetString(resource);
            // With a size, the expected text is the resource formatted with it. For example,
            // INSTALL_SPACE_SHORTAGE with "8192" expects 8192 in place of {0}. Without a size, the
            // raw text is expected. The next assertion rejects any placeholder left unfilled.
            Assert.Equal(size == null ? text : string.Format(text, size), viewModel.ErrorText);
            Assert.DoesNotContain("{0}", viewModel.ErrorText);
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
