/*
 * Starts a setup launcher as a WPF application. It parses the command line, configures file
 * logging, and then either shows a help dialog or runs environment checks on a worker thread while
 * a status window is shown. The check model raises events from that worker thread, and each
 * handler marshals onto the UI dispatcher to show error, consent or restart dialogs and to stop
 * the dispatcher loop. Startup blocks in Dispatcher.Run until a handler or a "close" message calls
 * InvokeShutdown, then may register a relaunch and reboot, and finally shuts down with the exit
 * code held in a shared field.
 */
using GALRALIX.CADCAM.Setup.Analytics.Data;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Analytics = GALRALIX.CADCAM.Setup.Analytics;
using Enums = GALRALIX.CADCAM.Setup.Launcher.Enums;
using Viewmodels = GALRALIX.CADCAM.Setup.Launcher.Viewmodels;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Passed unchanged to the CheckModel constructor together with product, display mode and
        /// command line.
        /// </summary>
        private Guid prereqGuid = new Guid("{dccb30fe-6e82-44c7-ad2d-2ece61608f14}");
        private const string ANALYTICSSTAGE = "SetupLauncher";
        /// <summary>
        /// Static and assigned only in initLogging, so any method that logs must run after
        /// initLogging; parseCommandLine runs before it and does not log.
        /// </summary>
        private static Logger logger;
        /// <summary>
        /// Built by parseCommandLine from quoted, space-separated arguments and later extended by
        /// initAnalytics with the session id. It is then logged, handed to CheckModel and reused
        /// for the relaunch entry.
        /// </summary>
        private string cmdLine = string.Empty;
        /// <summary>
        /// Stays 0 unless onRestartRequired, onCbaTimeout or a close message changes it; it is
        /// passed to Current.Shutdown on both exit paths of OnStartup.
        /// </summary>
        private int exitCode { get; set; }
        private string launcherLocation = string.Empty;
        private string launcherVersion = string.Empty;
        private string productName = string.Empty;
        private string productVersion = string.Empty;
        private string productFullName = string.Empty;
        /// <summary>
        /// Holds the text after a /SessionID= argument, if one was given; initAnalytics turns it
        /// into the analytics session Guid.
        /// </summary>
        private string sessionid { get; set; }
        private bool debugLogging { get; set; }
        private bool traceLogging { get; set; }
        private bool showHelp { get; set; }
        private bool noRestart { get; set; }
        /// <summary>
        /// Set by /passive or by any of the silent and quiet switches; whichever of these appears
        /// last on the command line wins.
        /// </summary>
        private Enums.Displaymode displaymode { get; set; }
        /// <summary>
        /// Stays unknown when none of the product-name checks in getAssemblyDetails matches, and
        /// then mergeDictionaries merges no style dictionary.
        /// </summary>
        private Enums.Product product { get; set; } = Enums.Product.unknown;
        private string stage = ANALYTICSSTAGE;
        /// <summary>
        /// Resolved from SimpleIoc in OnStartup. The worker thread subscribes to its events, and
        /// OnStartup reads RebootNeeded after the dispatcher loop ends.
        /// </summary>
        private CheckModel checkModel { get; set; }
        private Analytics.SetupAnalytics analytics { get; set; }

        /// <summary>
        /// Shutdown mode is made explicit first so that handlers can close the main window without
        /// ending the application; the process ends only through the Current.Shutdown calls below.
        /// Parsing must come before initLogging because the log level comes from the parsed
        /// switches.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            parseCommandLine(e.Args);
            initLogging();

            if (!string.IsNullOrEmpty(cmdLine))
            {
                logger.Info("Setup started with Commandline = {0}", cmdLine);
            }

            // Help is honoured only in normal display mode; with /help plus /passive or /quiet,
            // the normal check flow runs instead.
            if (showHelp && displaymode.Equals(Enums.Displaymode.normal))
            {
                logger.Debug("Set Current.MainWindow to HelpWindow");
                Current.MainWindow = new HelpWindow();
                Viewmodels.HelpViewModel help = new Viewmodels.HelpViewModel();
                help.CloseAction = () => Current.MainWindow.Close();
                Current.MainWindow.DataContext = help;
                logger.Debug("Calling Current.MainWindow.ShowDialog()");
                // ShowDialog blocks until the help view model's close action runs; the application
                // then shuts down with exitCode, which is still 0 on this path.
                Current.MainWindow.ShowDialog();
                logger.Info("SetupLauncher finished with exitcode={0}", exitCode);
                Current.Shutdown(exitCode);
            }
            else
            {
                logger.Debug("Calling getAssemblyDetails()");
                getAssemblyDetails();

                logger.Debug("Get MVVM Light SimpleIoc provider");
                // Must run before any ServiceLocator.Current.GetInstance call below, since the
                // locator has no provider until one is set.
                ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

                logger.Debug("Register for MVVM Light Messageloop");
                // Registered before any window exists, so view models can end the run by sending a
                // "close" notification that carries the exit code.
                Messenger.Default.Register<NotificationMessage<int>>(this, HandleCloseMessage);

                // initAnalytics must run before CheckModel is resolved because it appends
                // /SessionID to cmdLine, and analyticsLogStartup needs the analytics instance it
                // creates.
                initAnalytics();
                analyticsLogStartup();

                logger.Debug("Register CheckModel with IOC");
                // The factory reads the fields when SimpleIoc first builds the instance, which
                // happens on the next line, so product and cmdLine already hold their final
                // values.
                SimpleIoc.Default.Register(() => new CheckModel(product, displaymode, prereqGuid, cmdLine));
                checkModel = ServiceLocator.Current.GetInstance<CheckModel>();

                logger.Debug("Merging ResourceDictionaries");
                // Needs product from getAssemblyDetails, and runs before the status window is
                // created so the merged resources are present when the window is built.
                mergeDictionaries();

                logger.Debug("Creating new statusWindow");
                StatusWindow statusWindow = new StatusWindow();

                logger.Debug("Register StatusViewModel with IOC");
                SimpleIoc.Default.Register<Viewmodels.StatusViewModel>();

                logger.Debug("Set statusWindow.DataContext to StatusViewModel instance from IOC");
                statusWindow.DataContext = ServiceLocator.Current.GetInstance<Viewmodels.StatusViewModel>();

                logger.Debug("Set Current.MainWindow to statusWindow");
                Current.MainWindow = statusWindow;

                // In quiet mode the cursor and visibility are left alone, but the status window is
                // still MainWindow, so handlers that close or hide it work in every mode.
                if (displaymode.Equals(Enums.Displaymode.normal) || displaymode.Equals(Enums.Displaymode.passive))
                {
                    logger.Debug("Set Mouse.OverrideCursor to Cursors.AppStarting");
                    Mouse.OverrideCursor = Cursors.AppStarting;
                }

                logger.Debug("Calling startCheckThread()");
                // The checks start before the window is shown; handlers that use Dispatcher.Invoke
                // run only once this thread pumps messages again, at the latest in Dispatcher.Run
                // below.
                startCheckThread();

                if (displaymode.Equals(Enums.Displaymode.normal) || displaymode.Equals(Enums.Displaymode.passive))
                {
                    logger.Debug("Calling Current.MainWindow.Show()");
                    Current.MainWindow.Show();
                }

                // Runs a nested message loop that blocks here until a handler, onCbaTimeout or
                // HandleCloseMessage calls Current.Dispatcher.InvokeShutdown.
                Dispatcher.Run();

                // With /norestart only a log line is written, and the exit code set by
                // onRestartRequired, if it ran, is returned to the caller.
                if (checkModel.RebootNeeded)
                {
                    if (!noRestart)
                    {
                        logger.Info("System will restart! The Setup will continue afterwards.");
                        restartSetupLauncher();
                    }
                    else
                    {
                        logger.Info("A restart is required! Please restart the system and start the setup again afterwards.");
                    }
                }

                logger.Info("SetupLauncher finished with exitcode={0}", exitCode);
                Current.Shutdown(exitCode);
            }
        }

        /// <summary>
        /// Builds cmdLine and the option flags from the raw arguments. Arguments containing SL5=,
        /// SPAWNWND= or NOTIFYWND=, in any case, are dropped completely. A /SessionID= argument is
        /// stored rather than copied, so a relaunched run that gets a fresh /SessionID appended
        /// does not carry two of them. Flag checks compare the whole argument case-insensitively:
        /// /LOG=DEBUG matches, /Log=Debug2 does not. Example: /passive and /SessionID=X give
        /// cmdLine "/passive" in double quotes, sessionid X and passive mode.
        /// </summary>
        private void parseCommandLine(string[] args)
        {
            foreach (string arg in args)
            {
                if (!arg.ToUpper().Contains("SL5=") && !arg.ToUpper().Contains("SPAWNWND=") && !arg.ToUpper().Contains("NOTIFYWND="))
                {
                    if (!arg.StartsWith("/SessionID=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each kept argument is wrapped in double quotes and prefixed with a
                        // space; the space before the first argument is removed by the Trim after
                        // the loop.
                        cmdLine = cmdLine + " \"" + arg + "\"";
                    }
                    else
                    {
                        // Only the text between the first and second '=' is kept, so
                        // /SessionID=a=b yields a.
                        var parts = arg.Split('=');
                        sessionid = parts[1].Trim();
                    }
                    if (string.Equals(arg, "/?", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "/help", StringComparison.OrdinalIgnoreCase))
                    {
                        showHelp = true;
                    }
                    if (string.Equals(arg, "/Log=Trace", StringComparison.OrdinalIgnoreCase))
                    {
                        traceLogging = true;
                    }
                    if (string.Equals(arg, "/Log=Debug", StringComparison.OrdinalIgnoreCase))
                    {
                        debugLogging = true;
                    }
                    if (string.Equals(arg, "/passive", StringComparison.OrdinalIgnoreCase))
                    {
                        displaymode = Enums.Displaymode.passive;
                    }
                    if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(arg, "/silent", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(arg, "/q", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(arg, "/quiet", StringComparison.OrdinalIgnoreCase))
                    {
                        displaymode = Enums.Displaymode.quiet;
                    }
                    if (string.Equals(arg, "/norestart", StringComparison.OrdinalIgnoreCase))
                    {
                        noRestart = true;
                    }
                }
            }
            if (!string.IsNullOrEmpty(cmdLine))
            {
                cmdLine = cmdLine.Trim();
            }
        }

        /// <summary>
        /// Reads version details from the launcher executable's file version resource and derives
        /// the product from its product name.
        /// </summary>
        private void getAssemblyDetails()
        {
            logger.Trace("Begin getAssemblyDetails()");

            launcherLocation = Assembly.GetExecutingAssembly().Location;
            logger.Debug("launcherLocation = " + launcherLocation);

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(launcherLocation);

            launcherVersion = fileVersionInfo.FileVersion;
            logger.Debug("launcherVersion = {0}", launcherVersion);

            productName = fileVersionInfo.ProductName;
            logger.Debug("productName = {0}", productName);

            productFullName = fileVersionInfo.FileDescription;
            logger.Debug("productFullName = " + productFullName);

            productVersion = fileVersionInfo.ProductVersion;
            logger.Debug("productVersion = " + productVersion);

            // Matching is case-insensitive through ToUpperInvariant. The checks are independent
            // ifs, so when several substrings match, the last matching one decides.
            string productId = productName.ToUpperInvariant();
            if (productId.Contains("CEREC SW"))
            {
                product = Enums.Product.CEREC;
            }
            if (productId.Contains("CEREC ORTHO SW"))
            {
                product = Enums.Product.CERECOrtho;
            }
            if (productId.Contains("CONNECT SW"))
            {
                product = Enums.Product.Connect;
            }
            if (productId.Contains("INLAB SW"))
            {
                product = Enums.Product.inLab;
            }
            if (productId.Contains("INLAB CAM SW"))
            {
                product = Enums.Product.inLabCAM;
            }

            logger.Info("Product is {0}", product);

            logger.Trace("End getAssemblyDetails()");
        }

        /// <summary>
        /// Builds the NLog configuration in code with a single file target in the user's temp
        /// folder, named SetupLauncher_ plus a local yyyyMMddHHmmss timestamp, so each run writes
        /// its own file.
        /// </summary>
        private void initLogging()
        {
            LoggingConfiguration loggingConfiguration = new LoggingConfiguration();
            string tempPath = System.IO.Path.GetTempPath();
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string filename = "SetupLauncher_" + timestamp + ".log";
            string logPath = System.IO.Path.Combine(tempPath, filename);

            FileTarget fileTarget = new FileTarget();
            fileTarget.FileNameKind = NLog.Targets.FilePathKind.Absolute;
            fileTarget.FileName = logPath;
            loggingConfiguration.AddTarget("file", fileTarget);

            // Both /Log=Trace and /Log=Debug may be given. Then both rules are added with the
            // Trace rule first, and because each rule is Final, the first matching rule stops
            // processing, so Trace level wins.
            if (traceLogging)
            {
                LoggingRule loglevel = new LoggingRule("*", NLog.LogLevel.Trace, fileTarget);
                loglevel.Final = true;
                loggingConfiguration.LoggingRules.Add(loglevel);
            }
            if (debugLogging)
            {
                LoggingRule loglevel = new LoggingRule("*", NLog.LogLevel.Debug, fileTarget);
                loglevel.Final = true;
                loggingConfiguration.LoggingRules.Add(loglevel);
            }
            // Without either switch, only Info and higher levels reach the file.
            if (!traceLogging && !debugLogging)
            {
                LoggingRule loglevel = new LoggingRule("*", NLog.LogLevel.Info, fileTarget);
                loglevel.Final = true;
                loggingConfiguration.LoggingRules.Add(loglevel);
            }

            LogManager.Configuration = loggingConfiguration;
            // Fetched after LogManager.Configuration is assigned, so the logger writes using the
            // rules built above.
            logger = LogManager.GetLogger("SetupLauncherApplication");

            logger.Trace("Logging Configuration:");
            logger.Trace("Targets:");

            if (traceLogging)
            {
                logger.Trace("Loglevel = Trace");
            }
            if (debugLogging)
            {
                logger.Debug("Loglevel = Debug");
            }
            if (!traceLogging && !debugLogging)
            {
                logger.Info("Loglevel = Info");
            }
        }

        /// <summary>
        /// Merges one product-specific style dictionary from the application's own resources. For
        /// unknown, no case matches and nothing is merged; a second call would add another copy.
        /// </summary>
        private void mergeDictionaries()
        {
            ResourceDictionary hostDictionary = new ResourceDictionary();

            switch (product)
            {
                case Enums.Product.CEREC:
                    hostDictionary.Source = new Uri("pack://application:,,,/Resources/Styles/CERECStyles.xaml", UriKind.Absolute);
                    Current.Resources.MergedDictionaries.Add(hostDictionary);
                    break;

                case Enums.Product.CERECOrtho:
                    hostDictionary.Source = new Uri("pack://application:,,,/Resources/Styles/CERECOrthoStyles.xaml", UriKind.Absolute);
                    Current.Resources.MergedDictionaries.Add(hostDictionary);
                    break;

                case Enums.Product.Connect:
                    hostDictionary.Source = new Uri("pack://application:,,,/Resources/Styles/ConnectStyles.xaml", UriKind.Absolute);
                    Current.Resources.MergedDictionaries.Add(hostDictionary);
                    break;

                case Enums.Product.inLab:
                    hostDictionary.Source = new Uri("pack://application:,,,/Resources/Styles/inLabStyles.xaml", UriKind.Absolute);
                    Current.Resources.MergedDictionaries.Add(hostDictionary);
                    break;

                case Enums.Product.inLabCAM:
                    hostDictionary.Source = new Uri("pack://application:,,,/Resources/Styles/inLabCAMStyles.xaml", UriKind.Absolute);
                    Current.Resources.MergedDictionaries.Add(hostDictionary);
                    break;
            }
        }

        /// <summary>
        /// Creates the analytics object through SimpleIoc, sets its session id and opens its
        /// stream. A fresh Guid is used unless /SessionID supplied one, so a relaunched run keeps
        /// the same session.
        /// </summary>
        private void initAnalytics()
        {
            logger.Debug("Register AnalyticsModel with IOC");
            SimpleIoc.Default.Register<Analytics.SetupAnalytics>();

            analytics = ServiceLocator.Current.GetInstance<Analytics.SetupAnalytics>();

            if (string.IsNullOrEmpty(sessionid))
            {
                analytics.SessionId = Guid.NewGuid();
            }
            else
            {
                // The Guid constructor parses the text and throws FormatException if it is not in
                // a Guid format.
                analytics.SessionId = new Guid(sessionid);
            }

            // Appends the id in upper case so CheckModel and a relaunch entry from
            // restartSetupLauncher carry it; parseCommandLine strips it out again on the next
            // start.
            cmdLine = cmdLine + " /SessionID=" + analytics.SessionId.ToString().ToUpper();

            analytics.TryOpenStream();
        }

        /// <summary>
        /// Logs only when AnalyticsLogging is on, using the product enum name and a cmdLine that
        /// already includes the session id.
        /// </summary>
        private void analyticsLogStartup()
        {
            if (analytics.AnalyticsLogging)
            {
                ProductInfoData productInfo = new ProductInfoData(launcherLocation,
                                                                  launcherVersion,
                                                                  productFullName,
                                                                  productVersion,
                                                                  cmdLine);
                analytics.Log(product.ToString(), ANALYTICSSTAGE, "Startup", productInfo);
            }
        }

        /// <summary>
        /// The worker is a plain Thread, which is a foreground thread by default; its checks run
        /// while the UI thread waits in Dispatcher.Run.
        /// </summary>
        private void startCheckThread()
        {
            Thread checkThread = new Thread(runChecks);
            checkThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. All handlers are attached before RunChecks, so no event
        /// raised during the checks is missed, and every handler must marshal its UI work because
        /// it is invoked on this thread.
        /// </summary>
        private void runChecks()
        {
            checkModel.StartedFromUNCPath += onStartedFromUNCPath;
            checkModel.InsufficientRights += onInsufficientRights;
            checkModel.MissingWin10 += onMissingWin10;
            checkModel.UnsupportedOSVersion += onUnsupportedOSVersion;
            checkModel.Windows7RTM += onWindows7RTM;
            checkModel.X86_OS += onX86_OS;
            checkModel.PrerequisitesInstall += onPrerequisitesInstall;
            checkModel.PrerequisitesInstallSuccess += onPrerequisitesInstallSuccess;
            checkModel.PrerequisitesInstallFailed += onPrerequisitesInstallFailed;
            checkModel.RestartRequired += onRestartRequired;
            checkModel.VerifyError += onVerifyError;
            checkModel.InstallspaceMissing += onInstallspaceMissing;
            checkModel.CachespaceMissing += onCachespaceMissing;
            checkModel.CbaVisible += onCbaVisible;
            checkModel.CbaTimeout += onCbaTimeout;

            checkModel.RunChecks();
        }

        /// <summary>
        /// Failure pattern shared with the install-space, verification and prerequisite handlers.
        /// Dispatcher.Invoke blocks the worker until the dialogs close. In normal mode, a user who
        /// has not opted in is first offered the send-data dialog, and then the error window
        /// replaces the status window. ParticipateAnalytics is read again afterwards, so consent
        /// given in that dialog triggers the log collector. Participation is then cleared and the
        /// loop in OnStartup ends.
        /// </summary>
        private void onCachespaceMissing(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    if (!analytics.ParticipateAnalytics)
                    {
                        SendAnalyticsDataWindow sendAnalyticsDataWindow = new SendAnalyticsDataWindow();
                        var vm = new Viewmodels.SendAnalyticsDataViewModel();
                        vm.CloseAction = () => sendAnalyticsDataWindow.Close();
                        sendAnalyticsDataWindow.DataContext = vm;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        sendAnalyticsDataWindow.ShowDialog();
                    }

                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.CacheSpaceShortage);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    // The status window may already be hidden, for example by
                    // onPrerequisitesInstall, so it is closed only while visible.
                    if (Current.MainWindow.IsVisible)
                    {
                        Current.MainWindow.Close();
                    }
                    errorWindow.ShowDialog();
                }
                // Checked in every display mode, so quiet and passive runs also collect logs when
                // the service is available and participation is on.
                if (analytics.LfsServiceAvailable && analytics.ParticipateAnalytics)
                {
                    analytics.RunLogCollector(true);
                }
                analytics.ClearSetupAnalyticsParticipation();
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same sequence as onCachespaceMissing, with the install-space shortage reason.
        /// </summary>
        private void onInstallspaceMissing(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    if (!analytics.ParticipateAnalytics)
                    {
                        SendAnalyticsDataWindow sendAnalyticsDataWindow = new SendAnalyticsDataWindow();
                        var vm = new Viewmodels.SendAnalyticsDataViewModel();
                        vm.CloseAction = () => sendAnalyticsDataWindow.Close();
                        sendAnalyticsDataWindow.DataContext = vm;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        sendAnalyticsDataWindow.ShowDialog();
                    }

                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.InstallSpaceShortage);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    if (Current.MainWindow.IsVisible)
                    {
                        Current.MainWindow.Close();
                    }
                    errorWindow.ShowDialog();
                }
                if (analytics.LfsServiceAvailable && analytics.ParticipateAnalytics)
                {
                    analytics.RunLogCollector(true);
                }
                analytics.ClearSetupAnalyticsParticipation();
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same sequence as onCachespaceMissing, with the verification error reason.
        /// </summary>
        private void onVerifyError(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    if (!analytics.ParticipateAnalytics)
                    {
                        SendAnalyticsDataWindow sendAnalyticsDataWindow = new SendAnalyticsDataWindow();
                        var vm = new Viewmodels.SendAnalyticsDataViewModel();
                        vm.CloseAction = () => sendAnalyticsDataWindow.Close();
                        sendAnalyticsDataWindow.DataContext = vm;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        sendAnalyticsDataWindow.ShowDialog();
                    }

                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.VerificationError);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    if (Current.MainWindow.IsVisible)
                    {
                        Current.MainWindow.Close();
                    }
                    errorWindow.ShowDialog();
                }
                if (analytics.LfsServiceAvailable && analytics.ParticipateAnalytics)
                {
                    analytics.RunLogCollector(true);
                }
                analytics.ClearSetupAnalyticsParticipation();
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Sets exit code 3010 before any dialog, so OnStartup returns it in every display mode.
        /// Unlike the error handlers, it shows a restart window and does not close the status
        /// window. The reboot itself happens in OnStartup after the loop ends, based on
        /// checkModel.RebootNeeded.
        /// </summary>
        private void onRestartRequired(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                exitCode = 3010;
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    if (!analytics.ParticipateAnalytics)
                    {
                        SendAnalyticsDataWindow sendAnalyticsDataWindow = new SendAnalyticsDataWindow();
                        var vm = new Viewmodels.SendAnalyticsDataViewModel();
                        vm.CloseAction = () => sendAnalyticsDataWindow.Close();
                        sendAnalyticsDataWindow.DataContext = vm;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        sendAnalyticsDataWindow.ShowDialog();
                    }

                    RestartWindow restartWindow = new RestartWindow();
                    var viewmodel = new Viewmodels.RestartViewModel();
                    viewmodel.CloseAction = () => restartWindow.Close();
                    restartWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    restartWindow.ShowDialog();
                }
                if (analytics.LfsServiceAvailable && analytics.ParticipateAnalytics)
                {
                    analytics.RunLogCollector(true);
                }
                analytics.ClearSetupAnalyticsParticipation();
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same sequence as onCachespaceMissing, with the prerequisites error reason.
        /// </summary>
        private void onPrerequisitesInstallFailed(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    if (!analytics.ParticipateAnalytics)
                    {
                        SendAnalyticsDataWindow sendAnalyticsDataWindow = new SendAnalyticsDataWindow();
                        var vm = new Viewmodels.SendAnalyticsDataViewModel();
                        vm.CloseAction = () => sendAnalyticsDataWindow.Close();
                        sendAnalyticsDataWindow.DataContext = vm;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        sendAnalyticsDataWindow.ShowDialog();
                    }

                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.PrerequisitesError);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    if (Current.MainWindow.IsVisible)
                    {
                        Current.MainWindow.Close();
                    }
                    errorWindow.ShowDialog();
                }
                if (analytics.LfsServiceAvailable && analytics.ParticipateAnalytics)
                {
                    analytics.RunLogCollector(true);
                }
                analytics.ClearSetupAnalyticsParticipation();
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Shows again the status window that onPrerequisitesInstall hid; in quiet mode the window
        /// was never shown, so nothing happens.
        /// </summary>
        private void onPrerequisitesInstallSuccess(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal) || displaymode.Equals(Enums.Displaymode.passive))
                {
                    Current.MainWindow.Show();
                }
            });
        }

        /// <summary>
        /// Hides rather than closes the status window while prerequisites install, so
        /// onPrerequisitesInstallSuccess can show it again.
        /// </summary>
        private void onPrerequisitesInstall(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal) || displaymode.Equals(Enums.Displaymode.passive))
                {
                    Current.MainWindow.Hide();
                }
            });
        }

        /// <summary>
        /// Ends the run without any dialog. The status window is closed only in normal mode, and
        /// exitCode keeps its current value.
        /// </summary>
        private void onX86_OS(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// OS-check pattern, also used by the next four handlers. In normal mode, the status window
        /// is closed without a visibility check and an error window is shown modally, with no
        /// analytics consent or log collection. Every mode then ends the dispatcher loop.
        /// </summary>
        private void onWindows7RTM(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.Windows7RTM);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                    errorWindow.ShowDialog();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same as onWindows7RTM, with the unsupported OS version reason.
        /// </summary>
        private void onUnsupportedOSVersion(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.UnsupportedOSVersion);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                    errorWindow.ShowDialog();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same as onWindows7RTM, with the MissingWin10 reason.
        /// </summary>
        private void onMissingWin10(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.MissingWin10);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                    errorWindow.ShowDialog();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same as onWindows7RTM, with the StartedFromUNCPath reason.
        /// </summary>
        private void onStartedFromUNCPath(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.StartedFromUNCPath);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                    errorWindow.ShowDialog();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Same as onWindows7RTM, with the InsufficientRights reason.
        /// </summary>
        private void onInsufficientRights(object sender, EventArgs e)
        {
            Current.Dispatcher.Invoke(() =>
            {
                if (displaymode.Equals(Enums.Displaymode.normal))
                {
                    ErrorWindow errorWindow = new ErrorWindow();
                    var viewmodel = new Viewmodels.ErrorViewModel(Enums.ErrorReason.InsufficientRights);
                    viewmodel.CloseAction = () => errorWindow.Close();
                    errorWindow.DataContext = viewmodel;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    Current.MainWindow.Close();
                    errorWindow.ShowDialog();
                }
                Current.Dispatcher.InvokeShutdown();
            });
        }

        /// <summary>
        /// Closes the status window but leaves the dispatcher loop running, so the run continues
        /// until another event or a close message ends it.
        /// </summary>
        private void onCbaVisible(object sender, EventArgs e)
        {
            logger.Trace("Begin onCbaVisible()");
            Current.Dispatcher.Invoke(() =>
            {
                Current.MainWindow.Close();
            });
            logger.Trace("End onCbaVisible()");
        }

        /// <summary>
        /// Sets exit code 3 and ends the loop without a dialog; InvokeShutdown is called directly
        /// from the raising thread instead of through Dispatcher.Invoke.
        /// </summary>
        private void onCbaTimeout(object sender, EventArgs e)
        {
            logger.Trace("Begin onCbaTimeout()");
            exitCode = 3;
            Current.Dispatcher.InvokeShutdown();
            logger.Trace("End onCbaTimeout()");
        }

        /// <summary>
        /// Writes a RunOnce entry for the current user and then reboots. The entry carries cmdLine,
        /// which includes the /SessionID added by initAnalytics, so the next run continues the same
        /// analytics session.
        /// </summary>
        private void restartSetupLauncher()
        {
            logger.Trace("Begin restartSetupLauncher()");
            // CodeBase is a file URI; LocalPath turns it into a file system path, and the
            // replacement turns any remaining forward slashes into backslashes.
            Uri u = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            string convertedPath = u.LocalPath.Replace('/', '\\');

            if (string.IsNullOrEmpty(cmdLine))
            {
                logger.Trace("Calling SetHKCURunOnceEntry(" + convertedPath + ")");
                RegistryService.SetHKCURunOnceEntry(convertedPath);
            }
            else
            {
                logger.Trace("Calling SetHKCURunOnceEntry(" + convertedPath + ", " + cmdLine + ")");
                RegistryService.SetHKCURunOnceEntry(convertedPath, cmdLine);
            }

            try
            {
                // shutdown.exe with /r /f /t 0 restarts immediately and forces running
                // applications to close.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = "shutdown.exe",
                    Arguments = "/r /f /t 0",
                };
                Process.Start(startInfo);
            }
            catch
            {
                logger.Error("Exception while executing shutdown!");
            }

            logger.Trace("End restartSetupLauncher()");
        }

        /// <summary>
        /// Receives notifications sent through the MVVM Light Messenger. Only a "close"
        /// notification, compared case-insensitively, is acted on: its integer content becomes the
        /// process exit code, and then the dispatcher loop is ended. Other notifications of this
        /// type are ignored.
        /// </summary>
        private void HandleCloseMessage(NotificationMessage<int> message)
        {
            if (string.Equals("close", message.Notification, StringComparison.OrdinalIgnoreCase))
            {
                logger.Trace("Begin HandleCloseMessage()");
                exitCode = message.Content;
                Current.Dispatcher.InvokeShutdown();
                logger.Trace("End HandleCloseMessage()");
            }
        }
    }
}
