using Xunit;

namespace BluetoothDralelin.Tests
{
    // The background service's Bluetooth job (issue 14), run through the started app: App starts
    // the service on start and on resume and stops it on sleep; while it runs the job keeps
    // scanning after the first 30-second scan.
    public class BackgroundTests
    {
        // How the test waits for the app: "wait 1" for at most 10 s.
        private static readonly Pace KxPace = Pace.For("wait 1", 10);

        // The first scan (App.OnStart, or MainPage's when it appears) lasts 30 s.
        private const int KxFirstScanSeconds = 30;

        // Three readers of one site: the front one is in range at the start (it registers the
        // site), the back and side ones are not.
        private const string KxReaders = @"[
  {
    ""Name"": ""front"", ""DeviceId"": ""6f1c0001-0000-4000-8000-000000000001"", ""Rssi"": -55,
    ""Site"": ""0A0B0C0D"", ""Module"": ""11223344"", ""ObjectId"": 1, ""ReaderSerial"": ""A0000001"",
    ""Door"": ""Front door"", ""SiteLabel"": ""Head office"", ""Partition"": ""Ground floor"", ""Sequence"": 7,
    ""RegistrationCode"": ""0A0B0C0D1122334455667788"", ""MasterKey"": ""00112233445566778899AABBCCDDEEFF"",
    ""Token"": ""TOKEN00000000001"", ""Licences"": 5
  },
  {
    ""Name"": ""back"", ""DeviceId"": ""6f1c0001-0000-4000-8000-000000000002"", ""Rssi"": -75, ""InRange"": false,
    ""Site"": ""0A0B0C0D"", ""Module"": ""11223345"", ""ObjectId"": 2, ""ReaderSerial"": ""A0000002"",
    ""Door"": ""Back door"", ""SiteLabel"": ""Head office"", ""Partition"": ""Ground floor"", ""Sequence"": 3,
    ""RegistrationCode"": ""0A0B0C0D1122334455667788"", ""MasterKey"": ""00112233445566778899AABBCCDDEEFF"",
    ""Token"": ""TOKEN00000000001"", ""Licences"": 5
  },
  {
    ""Name"": ""side"", ""DeviceId"": ""6f1c0001-0000-4000-8000-000000000004"", ""Rssi"": -75, ""InRange"": false,
    ""Site"": ""0A0B0C0D"", ""Module"": ""11223346"", ""ObjectId"": 3, ""ReaderSerial"": ""A0000003"",
    ""Door"": ""Side door"", ""SiteLabel"": ""Head office"", ""Partition"": ""Ground floor"", ""Sequence"": 4,
    ""RegistrationCode"": ""0A0B0C0D1122334455667788"", ""MasterKey"": ""00112233445566778899AABBCCDDEEFF"",
    ""Token"": ""TOKEN00000000001"", ""Licences"": 5
  }
]";

        [Fact]
        public void AReaderComingInRangeAfterTheFirstScanIsListedButNotAfterSleep()
        {
            using (AppSession lApp = new AppSession(AppSession.ReadersFile(KxReaders)))
            {
                // First start: the code typed by hand registers the site with the front reader,
                // whose door MainPage then lists.
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door");

                // Every scan started so far has ended; the background job scans now.
                string lScreen = lApp.Run("wait " + (KxFirstScanSeconds + 3));
                Assert.DoesNotContain("\"Back door\"", lScreen);
                lApp.Run("near back -60");
                lApp.Shows("\"Back door\"", KxPace, "screen");

                // Asleep, the job is stopped: a reader coming in range is not seen.
                lApp.Run("sleep", "near side -60");
                Assert.DoesNotContain("\"Side door\"", lApp.Run("wait 5"));

                lApp.Run("resume");
                lApp.Shows("\"Side door\"", KxPace, "screen");
            }
        }

        [Fact]
        public void AfterSleepNothingScansUntilResumeEvenWhenAScanWasRunning()
        {
            using (AppSession lApp = new AppSession(AppSession.ReadersFile(KxReaders)))
            {
                lApp.RegisterHeadOffice(KxPace, KxPace, "Front door");

                // Each sleep comes while a 30-second scan runs (the second one the resume's).
                lApp.Run("sleep", "wait 1", "resume", "wait 1", "sleep", "near back -60");
                Assert.DoesNotContain("\"Back door\"", lApp.Run("wait 5"));

                lApp.Run("resume");
                lApp.Shows("\"Back door\"", KxPace, "screen");
            }
        }
    }
}
