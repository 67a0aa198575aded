// Stands in for Xamarin.Essentials.Browser: prints the page the phone's browser would open.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        public static Task OpenAsync(Uri aUri, BrowserLaunchMode aLaunchMode)
        {
            Console.WriteLine("Browser: the phone opens {0}", aUri);
            return Task.CompletedTask;
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }
}
