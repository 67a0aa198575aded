/*
 * Subclasses the Xamarin.Forms Button and adds no behavior of its own.
 */
using Bluetooth.Dralelin.Helpers;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.CustomContols
{
    public class CustomButton : Button
    {
        public CustomButton()
        {
        }
    }
}
