/*
 * Checks, in a started app, that the registration-type page opens first, that tapping Add manually
 * opens manual registration, and that back returns to it.
 */
using Xunit;

namespace BluetoothDralelin.Tests
{
    public class StartTests
    {
        [Fact]
        public void AFirstStartOpensTheRegistrationTypePageOverMainPage()
        {
            using (AppSession lApp = new AppSession())
            {
                Assert.Contains("(RegistrationTypePage)", lApp.WaitFor("(RegistrationTypePage)"));
                Assert.Contains("(AddUserRegistrationPage)", lApp.Run("tap Add manually"));
                Assert.Contains("(RegistrationTypePage)", lApp.Run("back"));
            }
        }
    }
}
