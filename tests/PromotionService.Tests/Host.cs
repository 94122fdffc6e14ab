using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommonToolkit.Controls.MessageBox;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Storage;
using Windows.Storage;
using Xunit;

// The SDK reads the host application's Guid as its package family name.
[assembly: Guid("5d0c3a1e-7b7e-4c55-9d0f-2f4f7f3e9a11")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PromotionService.Tests
{
    /// <summary>
    /// Does the host application's part: binds its services into CommonFactory once, and resets the state between tests.
    /// </summary>
    internal static class Host
    {
        static Host()
        {
            CommonFactory.Bind<IApplicationInfo, ApplicationInfo>();
            CommonFactory.Bind<IFileSystemProvider, CommonToolkit.Core.FileSystem.UWP.FileSystemProvider>();
            CommonFactory.Bind<IStorageProvider, StorageProvider>();
            CommonFactory.Bind<IMessageBoxProvider, MessageBox>();
        }

        public static MessageBox MessageBox => (MessageBox)CommonFactory.GetInstance<IMessageBoxProvider>();

        public static string LocalFolder => ApplicationData.Current.LocalFolder.Path;

        /// <summary>
        /// Empties the local folder and the settings and forgets the message boxes shown.
        /// </summary>
        public static void Reset()
        {
            foreach (var folder in Directory.GetDirectories(LocalFolder))
            {
                Directory.Delete(folder, true);
            }

            foreach (var file in Directory.GetFiles(LocalFolder))
            {
                File.Delete(file);
            }

            foreach (var key in new[] { "DeviceId", "isRated", "PromotionService.LastPurchaseUpdate" })
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
            }

            ApplicationInfo.Platform = PlatformType.WPF;
            ApplicationInfo.IsFirstRun = false;
            MessageBox.Shown.Clear();
        }

        /// <summary>
        /// Waits until the condition holds, or fails after ten seconds.
        /// </summary>
        public static async Task WaitUntilAsync(Func<bool> condition, string what)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition(), "Timed out waiting for: " + what);
        }

        public static string ReadLocalFile(string path)
        {
            var fullPath = Path.Combine(LocalFolder, path);
            return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
        }
    }

    /// <summary>
    /// The application's description; tests switch its platform.
    /// </summary>
    internal class ApplicationInfo : IApplicationInfo
    {
        public static PlatformType Platform { get; set; } = PlatformType.WPF;

        public static bool IsFirstRun { get; set; }

        public PlatformType PlatformType => Platform;

        public DeviceType DeviceType => DeviceType.Desktop;

        public string Version => "1.2.3.4";

        public bool IsApplicaitionFirstRun => IsFirstRun;

        public string ApplicationInternalName => "TestApp";
    }

    /// <summary>
    /// The application's message box: records each message and presses the button named in <see cref="ButtonToPress"/>.
    /// </summary>
    internal class MessageBox : IMessageBoxProvider
    {
        public List<(string Title, string Content, List<string> Buttons)> Shown { get; } = new List<(string, string, List<string>)>();

        public string ButtonToPress { get; set; }

        public Task ShowAsync(string content, string title, IEnumerable<CustomButton> buttons)
        {
            var buttonList = new List<CustomButton>(buttons);
            lock (this.Shown)
            {
                this.Shown.Add((title, content, buttonList.ConvertAll(button => button.Name)));
            }

            buttonList.Find(button => button.Name == this.ButtonToPress)?.Action();
            return Task.FromResult(0);
        }

        public Task ShowAsync(string message, string title)
        {
            return this.ShowAsync(message, title, new CustomButton[0]);
        }
    }
}
