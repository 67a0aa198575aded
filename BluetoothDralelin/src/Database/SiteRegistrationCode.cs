/*
 * Holds registration code strings with a Ready flag that acts as a 30-second cooldown: setting it
 * false starts a Xamarin.Forms timer that sets it back to true. HasChanges is always false, and
 * Equals rejects non-SiteRegistrationCode objects before using the base comparison.
 */
using System;
using SQLite;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Database
{
    public class SiteRegistrationCode : BaseItem
    {
        private bool mReady = true;


        public string MasterModuleSN { get; set; }
        public string RegistrationCodeBytes { get; set; }
        public string SiteAndRegistrationCodeBytes { get; set; }

        public bool Ready
        {
            get
            {
                return mReady;
            }
            set
            {
                mReady = value;
                // Each false assignment starts its own timer, so repeated assignments each restore
                // true 30 seconds later.
                if(mReady == false)
                {
                    StartTimer();
                }
            }
        }

        public override bool HasChanges { get { return false; } }

        public void StartTimer()
        {
            Device.StartTimer(TimeSpan.FromSeconds(30), TimerElapsed);
        }
        private bool TimerElapsed()
        {
            Ready = true;

            // Returning false stops the timer from repeating.
            return false;
        }
        public override void ResetState()
        {
            base.ResetState();
        }
        public override bool Equals(object obj)
        {
            if(!(obj is SiteRegistrationCode))
            {
                return false;
            }

            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
