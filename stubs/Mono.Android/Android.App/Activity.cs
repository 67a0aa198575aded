// Stands in for Android.App.Activity (Mono.Android). Android calls the lifecycle methods; here
// the host calls them through Instrumentation, in the same order.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Activity : ContextWrapper
    {
        // The intent that started the activity.
        public Intent Intent { get; set; }

        // The theme only changes how Android draws the views; nothing is drawn here.
        public virtual void SetTheme(int aResId)
        {
        }

        protected internal virtual void OnCreate(Bundle aSavedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        protected internal virtual void OnRestart()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        protected internal virtual void OnNewIntent(Intent aIntent)
        {
        }

        public virtual void OnRequestPermissionsResult(int aRequestCode, string[] aPermissions, [GeneratedEnum] Permission[] aGrantResults)
        {
        }
    }
}
