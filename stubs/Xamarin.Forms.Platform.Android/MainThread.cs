// Stands in for the phone's main (UI) thread of Xamarin.Forms on Android: ONE dedicated thread that
// runs what is posted to it, in order, with its own SynchronizationContext, so awaits on it come
// back to it. Forms' BeginInvokeOnMainThread and StartTimer post here; the host and the tests run
// the activity's lifecycle and the user's input here with Run and Invoke.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Android
{
    public static class MainThread
    {
        private static readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        private static readonly Thread mThread;

        static MainThread()
        {
            mThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mThread.Start();
        }

        public static bool IsMainThread
        {
            get { return Thread.CurrentThread == mThread; }
        }

        // Queues the action and returns at once.
        public static void Post(Action aAction)
        {
            mQueue.Add(aAction);
        }

        // Runs the action on the main thread and waits for it; its exception comes back to the caller.
        public static void Run(Action aAction)
        {
            if (IsMainThread)
            {
                aAction();
                return;
            }

            Exception lError = null;
            using (ManualResetEventSlim lDone = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        aAction();
                    }
                    catch (Exception lException)
                    {
                        lError = lException;
                    }
                    finally
                    {
                        lDone.Set();
                    }
                });
                lDone.Wait();
            }
            if (lError != null)
                ExceptionDispatchInfo.Capture(lError).Throw();
        }

        // Starts the asynchronous work on the main thread and waits, on the calling thread, until it
        // has finished; its awaits continue on the main thread. Not to be called from the main thread.
        public static void Invoke(Func<Task> aFunc)
        {
            Task lTask = null;
            Run(() => lTask = aFunc());
            lTask.GetAwaiter().GetResult();
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext());
            foreach (Action lAction in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    lAction();
                }
                catch (Exception lException)
                {
                    // On the phone an exception thrown on the UI thread (e.g. from an async void
                    // method) ends the app; here it is shown and the thread goes on.
                    Console.Error.WriteLine("Unhandled exception on the main thread: {0}", lException);
                }
            }
        }

        private class MainThreadSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback aCallback, object aState)
            {
                MainThread.Post(() => aCallback(aState));
            }

            public override void Send(SendOrPostCallback aCallback, object aState)
            {
                MainThread.Run(() => aCallback(aState));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
