/*
 * Subclasses the Xamarin.Forms SearchBar and adds no behavior of its own.
 */
using Xamarin.Forms;

namespace Bluetooth.Dralelin.CustomContols
{
    public class CustomSearchBar : SearchBar
    {
        public CustomSearchBar()
        {
        }
    }
}
