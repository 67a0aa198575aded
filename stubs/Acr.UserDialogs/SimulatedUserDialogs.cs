// Stands in for the phone's dialog windows behind Acr.UserDialogs: open dialogs and the loading
// indicator are kept here for the host's screen or a test, which answer them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    /// <summary>
    /// The simulated phone's dialogs (<c>UserDialogs.Instance</c>). Hooks: <see cref="OpenDialog"/>
    /// (the dialog on top, waiting for an answer), <see cref="LoadingText"/> and
    /// <see cref="LoadingCancelText"/> (the loading indicator or progress dialog), <see cref="Answer"/>
    /// (press a button) and <see cref="Changed"/> (raised, on the thread that made the change,
    /// whenever any of these changes). All members may be used from any thread.
    /// </summary>
    public class SimulatedUserDialogs : IUserDialogs
    {
        private readonly object mLock = new object();
        // Open dialogs, the last one on top.
        private readonly List<Dialog> mDialogs = new List<Dialog>();
        private Loading mLoading;

        /// <summary>An open dialog.</summary>
        public class Dialog
        {
            internal Dialog(string aTitle, string aMessage, params string[] aButtons)
            {
                Title = aTitle;
                Message = aMessage;
                Buttons = aButtons;
                Result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public string Title { get; }

            public string Message { get; }

            /// <summary>Button texts; the first is the ok button.</summary>
            public IReadOnlyList<string> Buttons { get; }

            internal TaskCompletionSource<string> Result { get; }
        }

        // The loading indicator or a shown progress dialog.
        private class Loading
        {
            public string Text;
            public ProgressDialogConfig Config;
        }

        // A progress dialog made by Progress().
        private class ProgressDialog : IProgressDialog
        {
            private readonly SimulatedUserDialogs mOwner;
            private readonly Loading mLoading;

            public ProgressDialog(SimulatedUserDialogs aOwner, ProgressDialogConfig aConfig)
            {
                mOwner = aOwner;
                mLoading = new Loading { Text = aConfig.Title, Config = aConfig };
            }

            public void Show()
            {
                mOwner.SetLoading(mLoading, null);
            }

            public void Dispose()
            {
                mOwner.SetLoading(null, mLoading);
            }
        }

        /// <summary>The dialog on top, waiting for an answer; null when none.</summary>
        public Dialog OpenDialog
        {
            get
            {
                lock (mLock)
                {
                    return mDialogs.LastOrDefault();
                }
            }
        }

        /// <summary>Text of the loading indicator or progress dialog shown; null when none.</summary>
        public string LoadingText
        {
            get
            {
                lock (mLock)
                {
                    return mLoading?.Text;
                }
            }
        }

        /// <summary>Cancel button of the progress dialog shown; null when none.</summary>
        public string LoadingCancelText
        {
            get
            {
                lock (mLock)
                {
                    return mLoading?.Config?.CancelText;
                }
            }
        }

        /// <summary>Raised when a dialog opens or closes, or the loading indicator changes.</summary>
        public event EventHandler Changed;

        /// <summary>
        /// Presses a button (text compared ignoring case): on the topmost open dialog that has it,
        /// which closes; else the cancel button of the progress dialog shown, which calls its
        /// OnCancel and closes. False when no such button is shown.
        /// </summary>
        public bool Answer(string aButtonText)
        {
            Dialog vDialog;
            ProgressDialogConfig vCancelled = null;
            lock (mLock)
            {
                vDialog = mDialogs.LastOrDefault(d => d.Buttons.Any(b => string.Equals(b, aButtonText, StringComparison.OrdinalIgnoreCase)));
                if (vDialog != null)
                {
                    mDialogs.Remove(vDialog);
                }
                else if (mLoading?.Config?.CancelText != null
                    && string.Equals(mLoading.Config.CancelText, aButtonText, StringComparison.OrdinalIgnoreCase))
                {
                    vCancelled = mLoading.Config;
                    mLoading = null;
                }
                else
                {
                    return false;
                }
            }
            Changed?.Invoke(this, EventArgs.Empty);
            if (vDialog != null)
            {
                vDialog.Result.TrySetResult(vDialog.Buttons.First(b => string.Equals(b, aButtonText, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                vCancelled.OnCancel?.Invoke();
            }
            return true;
        }

        public async Task AlertAsync(string aMessage, string aTitle = null, string aOkText = null)
        {
            await Open(new Dialog(aTitle, aMessage, aOkText ?? "OK"));
        }

        public async Task<bool> ConfirmAsync(string aMessage, string aTitle = null, string aOkText = null, string aCancelText = null)
        {
            Dialog vDialog = new Dialog(aTitle, aMessage, aOkText ?? "OK", aCancelText ?? "Cancel");
            string vPressed = await Open(vDialog);
            return vPressed == vDialog.Buttons[0];
        }

        public void ShowLoading(string aTitle = null)
        {
            SetLoading(new Loading { Text = aTitle ?? "Loading" }, null);
        }

        public void HideLoading()
        {
            lock (mLock)
            {
                if (mLoading == null)
                {
                    return;
                }
                mLoading = null;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public IProgressDialog Progress(ProgressDialogConfig aConfig)
        {
            return new ProgressDialog(this, aConfig);
        }

        private Task<string> Open(Dialog aDialog)
        {
            lock (mLock)
            {
                mDialogs.Add(aDialog);
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return aDialog.Result.Task;
        }

        // Shows aShown; or, when aShown is null, hides aHidden if it is still the one shown.
        private void SetLoading(Loading aShown, Loading aHidden)
        {
            lock (mLock)
            {
                if (aShown != null)
                {
                    mLoading = aShown;
                }
                else if (mLoading == aHidden)
                {
                    mLoading = null;
                }
                else
                {
                    return;
                }
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
