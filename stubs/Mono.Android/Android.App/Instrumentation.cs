// Stands in for Android.App.Instrumentation (Mono.Android): the public calls through which
// Android (here: the host) drives an activity's lifecycle.
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Instrumentation
    {
        /// <summary>
        /// Calls OnCreate directly; Android's version goes through the activity's internal
        /// performCreate step.
        /// </summary>
        public void CallActivityOnCreate(Activity aActivity, Bundle aIcicle)
        {
            aActivity.OnCreate(aIcicle);
        }

        public void CallActivityOnStart(Activity aActivity)
        {
            aActivity.OnStart();
        }

        public void CallActivityOnResume(Activity aActivity)
        {
            aActivity.OnResume();
        }

        public void CallActivityOnPause(Activity aActivity)
        {
            aActivity.OnPause();
        }

        public void CallActivityOnStop(Activity aActivity)
        {
            aActivity.OnStop();
        }

        public void CallActivityOnRestart(Activity aActivity)
        {
            aActivity.OnRestart();
        }

        public void CallActivityOnDestroy(Activity aActivity)
        {
            aActivity.OnDestroy();
        }

        public void CallActivityOnNewIntent(Activity aActivity, Intent aIntent)
        {
            aActivity.OnNewIntent(aIntent);
        }
    }
}
