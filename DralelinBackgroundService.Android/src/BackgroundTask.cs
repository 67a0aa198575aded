/*
 * Bridges Xamarin.Forms messages to an Android started service that runs the shared background
 * aggregator. A StartLongRunningTask message starts the service and a StopLongRunningTask message
 * stops it, both through intents aimed at the service class. The service starts the aggregator on
 * its first start command and stops it when destroyed.
 */
using System;
using Android.OS;
using Dralelin.BackgroundService;
using Android.App;
using Android.Content;

namespace Dralelin.BackgroundService.Android
{
    public class BackgroundTask {
        public static void Init(global::Android.Content.ContextWrapper context)
        {
                Xamarin.Forms.MessagingCenter.Subscribe<StartLongRunningTask>(
                              context, "StartLongRunningTask", message =>
                              {
                                  var intent
                                               = new Intent(context,
                                                   typeof(DralelinBackgroundService));
                                  context.StartService(intent);
                              });

                Xamarin.Forms.MessagingCenter.Subscribe<StopLongRunningTask>(
                     context,
                     "StopLongRunningTask",
                     message => {
                         var intent
                                      = new Intent(context,
                                          typeof(DralelinBackgroundService));
                         context.StopService(intent);
                     });
            }

        }

    [Service]
  public class DralelinBackgroundService : Service
  {
    /// <summary>
    /// Static, so start commands arriving while the service runs do not start the aggregator again.
    /// </summary>
    static bool _isRunning;

    public override global::Android.OS.IBinder OnBind(Intent intent)
    {
      // Returning null refuses binding; the service is only started and stopped.
      return null;
    }

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      if (!_isRunning) {
                        BackgroundAggregatorService.Instance.Start();
                        _isRunning = true;
                    }
      // Sticky lets Android recreate the service after killing it; the intent is never read, so a
      // null one is harmless.
      return StartCommandResult.Sticky;
    }

        public override void OnDestroy () {
            // Cleared so the next start command starts the aggregator again.
            _isRunning = false;
            BackgroundAggregatorService.Instance.Stop();
            base.OnDestroy();

        }
    }
}
