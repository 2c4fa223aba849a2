/*
 * Supports launcher tests with a registry helper and a check runner. The helper stores an undo
 * action for every key or value it writes or is told about, and Dispose runs those actions newest
 * first, so values go before the keys that hold them. Run resets the SimpleIoc container, points
 * the service locator at it and registers a StatusViewModel. It then builds a CheckModel and
 * subscribes to every public event with reflection, so it returns the names of the raised events
 * in the order they fired. StatusText and StubArguments let a test read what the run left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CommonServiceLocator;
using GALRALIX.CADCAM.Setup.Launcher;
using GALRALIX.CADCAM.Setup.Launcher.Enums;
using GALRALIX.CADCAM.Setup.Launcher.Viewmodels;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, SimpleIoc.Default and Messenger.Default.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupLauncher.Tests
{
    /// <summary>
    /// Writes registry keys and values for one test and removes them again on Dispose.
    /// </summary>
    sealed class TestRegistry : IDisposable
    {
        public const string WindowsVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string SetupKey = @"SOFTWARE\Valtara Evvovik\CADCAM\Setup";

        private readonly List<Action> undo = new List<Action>();

        public void SetValue(RegistryKey hive, string key, string name, object value)
        {
            using (RegistryKey regkey = hive.CreateSubKey(key))
            {
                regkey.SetValue(name, value);
            }
            // The undo removes only the value and leaves the key that CreateSubKey made or opened
            // in place.
            DeleteAfter(hive, key, name);
        }

        /// <summary>
        /// For a value that the code under test writes.
        /// </summary>
        public void DeleteAfter(RegistryKey hive, string key, string name)
        {
            undo.Add(() =>
            {
                using (RegistryKey regkey = hive.OpenSubKey(key, true))
                {
                    // The null check covers a key that is already gone, and passing false stops
                    // DeleteValue from throwing when the value is missing.
                    regkey?.DeleteValue(name, false);
                }
            });
        }

        public void CreateKey(RegistryKey hive, string key)
        {
            hive.CreateSubKey(key).Dispose();
            // Deletes the whole tree, including anything written under it later, and false keeps
            // it from throwing when the key is already gone.
            undo.Add(() => hive.DeleteSubKeyTree(key, false));
        }

        public void Dispose()
        {
            // Reverse works on the list in place. After CreateKey and then SetValue under that
            // key, the value is deleted before the key tree.
            undo.Reverse();
            undo.ForEach(action => action());
        }
    }

    /// <summary>
    /// Runs the checks joined the way App joins them.
    /// </summary>
    static class Checks
    {
        public static readonly Guid PrereqGuid = new Guid("{dccb30fe-6e82-44c7-ad2d-2ece61608f14}");

        public static string LauncherDirectory
        {
            get { return Path.GetDirectoryName(new Uri(typeof(CheckModel).Assembly.CodeBase).LocalPath); }
        }

        public static string StatusText
        {
            get { return ServiceLocator.Current.GetInstance<StatusViewModel>().StatusText; }
        }

        public static List<string> Run(Displaymode displaymode, string cmdLine = "")
        {
            // Clears registrations left by an earlier test, so StatusText reads the
            // StatusViewModel that this run registered.
            SimpleIoc.Default.Reset();
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<StatusViewModel>();
            CheckModel checkModel = new CheckModel(Product.unknown, displaymode, PrereqGuid, cmdLine);

            List<string> raised = new List<string>();
            foreach (EventInfo checkEvent in typeof(CheckModel).GetEvents())
            {
                // Each handler captures its own loop variable and records that event's name. Every
                // event must accept an EventHandler delegate, or AddEventHandler throws.
                checkEvent.AddEventHandler(checkModel, new EventHandler((sender, e) => raised.Add(checkEvent.Name)));
            }
            checkModel.RunChecks();
            return raised;
        }

        /// <summary>
        /// The arguments that a stand-in in stubs/ last received.
        /// </summary>
        public static string StubArguments(string stub)
        {
            // Trim strips the trailing newline or spaces from the file, so a test can compare the
            // arguments exactly.
            return File.ReadAllText(Path.Combine(LauncherDirectory, stub + ".args")).Trim();
        }
    }
}
