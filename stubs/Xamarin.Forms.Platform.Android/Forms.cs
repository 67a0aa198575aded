// Stands in for Xamarin.Forms.Forms of Xamarin.Forms' Android platform: Init gives Forms its
// platform (AndroidPlatformServices, the phone's main thread) before the App is built.
using Android.Content;
using Android.OS;

using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context aActivity, Bundle aBundle)
        {
            Device.SetIdiom(TargetIdiom.Phone);
            Device.PlatformServices = new AndroidPlatformServices(aActivity?.GetType().Assembly);

            // Application's constructor reads the system resources through DependencyService.
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            // The app names no system style (Device.Styles), so there are none to give.
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }
    }
}
