/*
 * Subclasses the Xamarin.Forms RadioButton and adds no behavior of its own.
 */
using Xamarin.Forms;

namespace Bluetooth.Dralelin.CustomContols
{
    public class CustomRadioButton : RadioButton
    {
        public CustomRadioButton()
        {
        }
    }
}
