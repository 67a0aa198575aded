/*
 * Contract with two parameterless methods that open the app's settings and the location settings
 * and return nothing.
 */
namespace Bluetooth.Dralelin.Helpers
{
    public interface IAppSettingsHelper
    {
        void OpenAppSettings();
        void OpenLocationSettings();
    }
}
