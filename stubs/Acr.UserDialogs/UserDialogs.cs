// Stands in for Acr.UserDialogs' UserDialogs, IUserDialogs, IProgressDialog and
// ProgressDialogConfig: the dialogs the app opens, kept for the host's screen or a test to see and
// answer.
using System;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    /// <summary>Entry point of the dialogs.</summary>
    public static class UserDialogs
    {
        /// <summary>
        /// The phone's dialogs: a <see cref="SimulatedUserDialogs"/>; the host and tests reach its
        /// hooks with <c>(SimulatedUserDialogs)UserDialogs.Instance</c>.
        /// </summary>
        public static IUserDialogs Instance { get; } = new SimulatedUserDialogs();

        /// <summary>Android activity hand-over; nothing to do here.</summary>
        public static void Init(object aActivity)
        {
        }
    }

    public interface IUserDialogs
    {
        /// <summary>Shows a message with one button (<paramref name="aOkText"/>, default "OK"); completes when it is pressed.</summary>
        Task AlertAsync(string aMessage, string aTitle = null, string aOkText = null);

        /// <summary>Asks a question with two buttons (default "OK"/"Cancel"); true when the ok button is pressed.</summary>
        Task<bool> ConfirmAsync(string aMessage, string aTitle = null, string aOkText = null, string aCancelText = null);

        /// <summary>Shows the loading indicator with a text (default "Loading").</summary>
        void ShowLoading(string aTitle = null);

        /// <summary>Hides the loading indicator, whichever showed it.</summary>
        void HideLoading();

        /// <summary>Makes a progress dialog; it shows on Show() and goes on Dispose().</summary>
        IProgressDialog Progress(ProgressDialogConfig aConfig);
    }

    public interface IProgressDialog : IDisposable
    {
        void Show();
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }

        /// <summary>Text of the cancel button; no button when null.</summary>
        public string CancelText { get; set; }

        public bool IsDeterministic { get; set; }

        /// <summary>Called when the cancel button is pressed.</summary>
        public Action OnCancel { get; set; }
    }
}
