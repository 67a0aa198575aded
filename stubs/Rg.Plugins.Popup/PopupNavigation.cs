// Stands in for Rg.Plugins.Popup's PopupNavigation and IPopupNavigation: the stack of popup pages
// shown above the current page, kept for the host's screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    /// <summary>The popup stack.</summary>
    public interface IPopupNavigation
    {
        /// <summary>The popups shown, the last one on top.</summary>
        IReadOnlyList<PopupPage> PopupStack { get; }

        /// <summary>Shows a popup on top; it gets Appearing.</summary>
        Task PushAsync(PopupPage aPage, bool aAnimate = true);

        /// <summary>Closes the top popup; it gets Disappearing. Fails (IndexOutOfRangeException) when there is none.</summary>
        Task PopAsync(bool aAnimate = true);

        /// <summary>Closes the given popup; it gets Disappearing. Fails (InvalidOperationException) when it is not shown.</summary>
        Task RemovePageAsync(PopupPage aPage, bool aAnimate = true);
    }

    public static class PopupNavigation
    {
        /// <summary>
        /// The popup stack: a <see cref="SimulatedPopupNavigation"/>; the host reads
        /// <see cref="IPopupNavigation.PopupStack"/> (and its <c>Changed</c> event) to draw popups above the current page.
        /// </summary>
        public static IPopupNavigation Instance { get; } = new SimulatedPopupNavigation();
    }

    /// <summary>
    /// The popup stack of the simulated phone. Hook: <see cref="Changed"/>, raised after every push,
    /// pop or removal, on the calling thread (the app calls from the main thread). A pushed page gets
    /// Application.Current as parent, as a page shown by the app; the animate flag is not used.
    /// </summary>
    public class SimulatedPopupNavigation : IPopupNavigation
    {
        private readonly object mLock = new object();
        private readonly List<PopupPage> mPopupStack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (mLock)
                {
                    return mPopupStack.ToArray();
                }
            }
        }

        /// <summary>Raised after the popup stack changed.</summary>
        public event EventHandler Changed;

        public Task PushAsync(PopupPage aPage, bool aAnimate = true)
        {
            lock (mLock)
            {
                if (mPopupStack.Contains(aPage))
                {
                    return Task.FromException(new InvalidOperationException("The page is already in the popup stack."));
                }
                mPopupStack.Add(aPage);
            }
            aPage.Parent = Application.Current;
            aPage.SendAppearing();
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task PopAsync(bool aAnimate = true)
        {
            PopupPage vPage;
            lock (mLock)
            {
                vPage = mPopupStack.LastOrDefault();
                if (vPage == null)
                {
                    return Task.FromException(new IndexOutOfRangeException("There is no page in the popup stack."));
                }
            }
            return RemovePageAsync(vPage, aAnimate);
        }

        public Task RemovePageAsync(PopupPage aPage, bool aAnimate = true)
        {
            lock (mLock)
            {
                if (!mPopupStack.Remove(aPage))
                {
                    return Task.FromException(new InvalidOperationException("The page is not in the popup stack."));
                }
            }
            aPage.SendDisappearing();
            aPage.Parent = null;
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
