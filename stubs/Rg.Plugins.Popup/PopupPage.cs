// Stands in for Rg.Plugins.Popup's PopupPage: a page shown above the current page.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>A page shown above the current page through <c>PopupNavigation.Instance</c>.</summary>
    public class PopupPage : ContentPage
    {
    }
}
