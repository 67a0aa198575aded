/*
 * Base for view models that raise property notifications on the thread that created them. The
 * constructor captures the current SynchronizationContext, and both raise methods post the handler
 * call to it. They call the handler directly when no context was captured.
 */
using System.ComponentModel;
using System.Threading;

namespace Bluetooth.Dralelin
{
    public abstract class BaseItemNotifyPropertyChangedViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured once at construction; null when the creating thread has no context.
        /// </summary>
        SynchronizationContext syncContext;
        public BaseItemNotifyPropertyChangedViewModel()
        {
            syncContext = SynchronizationContext.Current;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shares the handler type of PropertyChanged, so subscribers receive
        /// PropertyChangedEventArgs for the pending change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanging;
        public virtual void RaisePropertyChanged(string aPropertyName)
        {
            // Copying the delegate before the null check keeps an unsubscribe between the check
            // and the call from leaving a null handler.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // Post runs the handler later, after this method returns; without a context the
                // call is synchronous.
                if (syncContext != null)
                    syncContext.Post(new SendOrPostCallback(_ =>
                    {
                        handler(this, new PropertyChangedEventArgs(aPropertyName));
                    }), null);
                else
                    handler(this, new PropertyChangedEventArgs(aPropertyName));
            }
        }
        protected virtual void RaisePropertyChanging(string aPropertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanging;
            if (handler != null)
            {
                if (syncContext != null)
                    syncContext.Post(new SendOrPostCallback(_ =>
                    {
                        handler(this, new PropertyChangedEventArgs(aPropertyName));
                    }), null);
                else
                    handler(this, new PropertyChangedEventArgs(aPropertyName));
            }
        }
    }
}
