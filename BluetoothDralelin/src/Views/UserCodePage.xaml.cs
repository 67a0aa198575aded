/*
 * Lets a caller await a typed code: UserCodeEntered polls a flag that the done button, the back
 * button or a non-empty Completed sets, then pops the page and returns the last entry text.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Views
{
    public partial class UserCodePage : ContentPage
    {
        private bool mUserCodeEntered = false;
        private string mUserCode = null;

        public UserCodePage()
        {
            InitializeComponent();
        }

        private Task Done()
        {
            // UserCodeEntered sees the flag and pops the page, once.
            mUserCodeEntered = true;
            return Task.CompletedTask;
        }

        async private void mDoneButton_Clicked(object sender, EventArgs e)
        {
            await Done();
        }

        async private void Back_Clicked(object sender, EventArgs e)
        {
            // Clearing before Done makes the awaiting caller receive null, so going back reads as
            // no code.
            mUserCode = null;
            await Done();
        }

        async public Task<string> UserCodeEntered()
        {
            // Polls every 100 ms; ends only after a non-empty Completed, Done or a cancel.
            while(!mUserCodeEntered)
            {
                await Task.Delay(100);
            }
            await Navigation.PopAsync();
            return mUserCode;
        }

        private void mUserCodeEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Tracks every edit, so the value returned is whatever the entry held when the flag
            // was set.
            mUserCode = mUserCodeEntry.Text;
        }

        private void mUserCodeEntry_Completed(object sender, EventArgs e)
        {
            // An empty entry leaves the flag unset, so pressing return on it does not end the
            // wait.
            if (!String.IsNullOrEmpty(mUserCode))
            {
                mUserCodeEntered = true;
            }
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            mUserCodeEntry.Focus();
        }
    }
}
