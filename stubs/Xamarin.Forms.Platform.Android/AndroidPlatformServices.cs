// Stands in for Xamarin.Forms' AndroidPlatformServices: what Forms asks of the platform. Work for
// the UI runs on the one MainThread; there are no native views, so nothing is measured or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal class AndroidPlatformServices : IPlatformServices
    {
        private readonly Assembly mActivityAssembly;

        public AndroidPlatformServices(Assembly aActivityAssembly)
        {
            mActivityAssembly = aActivityAssembly;
        }

        public string RuntimePlatform
        {
            get { return Device.Android; }
        }

        public bool IsInvokeRequired
        {
            get { return !MainThread.IsMainThread; }
        }

        public OSAppTheme RequestedTheme
        {
            // This is always Light here, while Android's Forms reads the device's night-mode
            // setting.
            get { return OSAppTheme.Light; }
        }

        public void BeginInvokeOnMainThread(Action aAction)
        {
            MainThread.Post(aAction);
        }

        // Like Android's Handler.PostDelayed: the callback runs on the main thread after each
        // interval for as long as it returns true.
        public void StartTimer(TimeSpan aInterval, Func<bool> aCallback)
        {
            Timer lTimer = null;
            lTimer = new Timer(_ => MainThread.Post(() =>
            {
                if (aCallback())
                    lTimer.Change(aInterval, Timeout.InfiniteTimeSpan);
                else
                    lTimer.Dispose();
            }), null, aInterval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker()
        {
            return new MainThreadTicker();
        }

        // Forms finds the [assembly: Dependency] registrations in these: the loaded ones, with the
        // activity's (the Android head) and the ones it references (the app).
        public Assembly[] GetAssemblies()
        {
            List<Assembly> lAssemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            if (mActivityAssembly != null)
            {
                foreach (AssemblyName lName in mActivityAssembly.GetReferencedAssemblies())
                {
                    if (!lAssemblies.Any(a => a.FullName == lName.FullName))
                        lAssemblies.Add(Assembly.Load(lName));
                }
                if (!lAssemblies.Contains(mActivityAssembly))
                    lAssemblies.Add(mActivityAssembly);
            }
            return lAssemblies.ToArray();
        }

        public string GetHash(string aInput)
        {
            return GetMD5Hash(aInput);
        }

        public string GetMD5Hash(string aInput)
        {
            using (MD5 lMd5 = MD5.Create())
            {
                byte[] lHash = lMd5.ComputeHash(Encoding.UTF8.GetBytes(aInput));
                return string.Concat(lHash.Select(b => b.ToString("x2")));
            }
        }

        // Android's sizes, in scaled pixels.
        public double GetNamedSize(NamedSize aSize, Type aTargetElementType, bool aUseOldSizes)
        {
            switch (aSize)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Subtitle:
                    return 16;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string aName)
        {
            // This is always Color.Default here, while Android's Forms looks the name up among
            // Android's named system colors.
            return Color.Default;
        }

        // No network on this machine.
        public Task<Stream> GetStreamAsync(Uri aUri, CancellationToken aCancellationToken)
        {
            // Every URI gives a null stream here, while Android's Forms downloads the content.
            return Task.FromResult<Stream>(null);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new AppDataStorageFile();
        }

        // No other app runs here: the line says what the phone would open.
        public void OpenUriAction(Uri aUri)
        {
            Console.WriteLine("OpenUri: the phone opens {0}", aUri);
        }

        // Android's Forms does not quit the app either.
        public void QuitApplication()
        {
        }

        // There are no native views to measure.
        public SizeRequest GetNativeSize(VisualElement aView, double aWidthConstraint, double aHeightConstraint)
        {
            return new SizeRequest(Size.Zero);
        }

        private class MainThreadTicker : Ticker
        {
            private Timer mTimer;

            protected override void EnableTimer()
            {
                mTimer = new Timer(_ => MainThread.Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        // The app's own store: files in the app data folder.
        private class AppDataStorageFile : IIsolatedStorageFile
        {
            private static string FullPath(string aPath)
            {
                // Paths are joined to the local application data folder here, while Android's
                // Forms uses the app's isolated storage store.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), aPath);
            }

            public Task CreateDirectoryAsync(string aPath)
            {
                Directory.CreateDirectory(FullPath(aPath));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string aPath)
            {
                return Task.FromResult(Directory.Exists(FullPath(aPath)));
            }

            public Task<bool> GetFileExistsAsync(string aPath)
            {
                return Task.FromResult(File.Exists(FullPath(aPath)));
            }

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string aPath)
            {
                return Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(FullPath(aPath))));
            }

            public Task<Stream> OpenFileAsync(string aPath, FileMode aMode, FileAccess aAccess)
            {
                return Task.FromResult<Stream>(new FileStream(FullPath(aPath), aMode, aAccess));
            }

            public Task<Stream> OpenFileAsync(string aPath, FileMode aMode, FileAccess aAccess, FileShare aShare)
            {
                return Task.FromResult<Stream>(new FileStream(FullPath(aPath), aMode, aAccess, aShare));
            }
        }
    }
}
