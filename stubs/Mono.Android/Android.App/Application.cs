// Stands in for Android.App.Application (Mono.Android): the process-wide application context.
using Android.Content;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        public static Context Context { get; } = new Application();
    }
}
