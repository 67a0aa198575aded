// Stands in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that runs a
// Forms Application. As on Android, the App gets OnStart when the activity first starts, OnSleep
// when it stops after a pause, and OnResume when it restarts after a stop. There are no native
// views: the loaded App is kept in LoadedApplication, where the host reads its pages.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private enum LifecycleState
        {
            None,
            OnCreate,
            OnStart,
            OnResume,
            OnPause,
            OnStop,
            OnRestart,
            OnDestroy
        }

        private global::Xamarin.Forms.Application mApplication;
        private LifecycleState mPreviousState = LifecycleState.None;
        private LifecycleState mCurrentState = LifecycleState.None;

        // Layouts of the tab bar and tool bar that Android would inflate.
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        // The App given to LoadApplication, for the host.
        public static global::Xamarin.Forms.Application LoadedApplication { get; private set; }

        protected void LoadApplication(global::Xamarin.Forms.Application aApplication)
        {
            mApplication = aApplication;
            LoadedApplication = aApplication;
            global::Xamarin.Forms.Application.Current = aApplication;
            aApplication.ModalPushed += (s, e) => Shown(e.Modal, null);
            aApplication.ModalPopped += (s, e) => Shown(CurrentPage(), e.Modal);
            Watch(aApplication.MainPage);
        }

        // What Android's page renderers do: the page that comes into view appears, the one that
        // leaves disappears.
        private void Shown(Page aShown, Page aHidden)
        {
            aHidden?.SendDisappearing();
            Watch(aShown);
            aShown?.SendAppearing();
        }

        private void Watch(Page aPage)
        {
            if (aPage is NavigationPage lNavigation)
            {
                // As the renderer's animation does, a push or pop ends on a later turn of the main thread.
                INavigationPageController lController = lNavigation;
                lController.PushRequested += (s, e) => e.Task = NextTurn();
                lController.PopRequested += (s, e) => e.Task = NextTurn();
                lNavigation.Pushed += (s, e) => Shown(e.Page, lNavigation.Navigation.NavigationStack.Reverse().Skip(1).FirstOrDefault());
                lNavigation.Popped += (s, e) => Shown(lNavigation.CurrentPage, e.Page);
                lNavigation.PoppedToRoot += (s, e) => Shown(lNavigation.CurrentPage, null);
            }
        }

        private static Task<bool> NextTurn()
        {
            TaskCompletionSource<bool> lDone = new TaskCompletionSource<bool>();
            MainThread.Post(() => lDone.SetResult(true));
            return lDone.Task;
        }

        private Page CurrentPage()
        {
            IReadOnlyList<Page> lModals = mApplication.MainPage.Navigation.ModalStack;
            return lModals.Count > 0 ? lModals[lModals.Count - 1] : mApplication.MainPage;
        }

        protected override void OnCreate(Bundle aSavedInstanceState)
        {
            base.OnCreate(aSavedInstanceState);
            SetState(LifecycleState.OnCreate);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SetState(LifecycleState.OnStart);
        }

        protected override void OnResume()
        {
            base.OnResume();
            SetState(LifecycleState.OnResume);
        }

        protected override void OnPause()
        {
            base.OnPause();
            SetState(LifecycleState.OnPause);
        }

        protected override void OnStop()
        {
            base.OnStop();
            SetState(LifecycleState.OnStop);
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            SetState(LifecycleState.OnRestart);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SetState(LifecycleState.OnDestroy);
        }

        private void SetState(LifecycleState aState)
        {
            mPreviousState = mCurrentState;
            mCurrentState = aState;

            if (mApplication == null)
                return;

            if (mPreviousState == LifecycleState.OnCreate && mCurrentState == LifecycleState.OnStart)
                mApplication.SendStart();
            else if (mPreviousState == LifecycleState.OnStart && mCurrentState == LifecycleState.OnResume)
                CurrentPage().SendAppearing();
            else if (mPreviousState == LifecycleState.OnStop && mCurrentState == LifecycleState.OnRestart)
                mApplication.SendResume();
            else if (mPreviousState == LifecycleState.OnPause && mCurrentState == LifecycleState.OnStop)
                mApplication.SendSleep();
        }
    }
}
