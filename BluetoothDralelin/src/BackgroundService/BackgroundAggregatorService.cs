using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace Dralelin.BackgroundService
{
    /// <summary>
    /// Runs the added periodic jobs while the platform's background service runs.
    /// StartBackgroundService and StopBackgroundService only send the messages; the platform's
    /// service calls Instance.Start and Instance.Stop.
    /// </summary>
    public class BackgroundAggregatorService
    {
        private static readonly BackgroundAggregatorService mInstance = new BackgroundAggregatorService();

        private readonly object mLock = new object();

        // One job of each type: App adds its job again on every start and resume.
        private readonly Dictionary<Type, Func<IPeriodicTask>> mTaskFactories = new Dictionary<Type, Func<IPeriodicTask>>();

        private CancellationTokenSource mCancellation;

        private BackgroundAggregatorService()
        {
        }

        public static BackgroundAggregatorService Instance
        {
            get { return mInstance; }
        }

        public static void Add<T>(Func<T> aCreateTask) where T : IPeriodicTask
        {
            lock (mInstance.mLock)
            {
                mInstance.mTaskFactories[typeof(T)] = () => aCreateTask();
            }
        }

        public static void StartBackgroundService()
        {
            MessagingCenter.Send(new StartLongRunningTask(), "StartLongRunningTask");
        }

        public static void StopBackgroundService()
        {
            MessagingCenter.Send(new StopLongRunningTask(), "StopLongRunningTask");
        }

        /// <summary>
        /// Starts each added job; a second Start while running does nothing.
        /// </summary>
        public void Start()
        {
            lock (mLock)
            {
                if (mCancellation != null)
                    return;

                mCancellation = new CancellationTokenSource();
                foreach (Func<IPeriodicTask> lCreateTask in mTaskFactories.Values)
                {
                    IPeriodicTask lTask = lCreateTask();
                    CancellationToken lToken = mCancellation.Token;
                    Task.Run(() => RunPeriodically(lTask, lToken));
                }
            }
        }

        /// <summary>
        /// Stops the jobs: none starts again. A job already running finishes.
        /// </summary>
        public void Stop()
        {
            lock (mLock)
            {
                mCancellation?.Cancel();
                mCancellation = null;
            }
        }

        private static async Task RunPeriodically(IPeriodicTask aTask, CancellationToken aToken)
        {
            while (true)
            {
                try
                {
                    await Task.Delay(aTask.Interval, aToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                await aTask.StartJob();
            }
        }
    }
}
