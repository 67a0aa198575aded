using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BluetoothDralelin.Tests
{
    // The background service's Bluetooth job (issue 14), run through the started app: App starts
    // the service on start and on resume and stops it on sleep; while it runs the job keeps
    // scanning after the first 30-second scan.
    public class BackgroundTests
    {
        private const string KxCode = "0A0B0C0D1122334455667788";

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

        private static string WriteReaders()
        {
            string lFile = Path.Combine(Directory.CreateTempSubdirectory("dralelin.readers.").FullName, "readers.json");
            File.WriteAllText(lFile, KxReaders);
            return lFile;
        }

        // First start: the code typed by hand registers the site with the front reader, whose door
        // MainPage then lists.
        private static void RegisterSite(AppSession aApp)
        {
            Assert.Contains("(RegistrationTypePage)", WaitForScreen(aApp, "(RegistrationTypePage)", 10));
            aApp.Run("tap Add manually", "type mRegistrationCodeEntry " + KxCode, "tap mSaveButton");
            Assert.Contains("\"Front door\"", WaitForScreen(aApp, "\"Front door\"", 10));
        }

        // Repeats "wait 1" until the screen shows aText or aSeconds have passed.
        private static string WaitForScreen(AppSession aApp, string aText, int aSeconds)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            string lScreen = aApp.Run("screen");
            while (!lScreen.Contains(aText) && lWatch.Elapsed.TotalSeconds < aSeconds)
                lScreen = aApp.Run("wait 1");
            return lScreen;
        }

        [Fact]
        public void AReaderComingInRangeAfterTheFirstScanIsListedButNotAfterSleep()
        {
            using (AppSession lApp = new AppSession(WriteReaders()))
            {
                RegisterSite(lApp);

                // Every scan started so far has ended; the background job scans now.
                string lScreen = lApp.Run("wait " + (KxFirstScanSeconds + 3));
                Assert.DoesNotContain("\"Back door\"", lScreen);
                lApp.Run("near back -60");
                Assert.Contains("\"Back door\"", WaitForScreen(lApp, "\"Back door\"", 10));

                // Asleep, the job is stopped: a reader coming in range is not seen.
                lApp.Run("sleep", "near side -60");
                Assert.DoesNotContain("\"Side door\"", lApp.Run("wait 5"));

                lApp.Run("resume");
                Assert.Contains("\"Side door\"", WaitForScreen(lApp, "\"Side door\"", 10));
            }
        }

        [Fact]
        public void AfterSleepNothingScansUntilResumeEvenWhenAScanWasRunning()
        {
            using (AppSession lApp = new AppSession(WriteReaders()))
            {
                RegisterSite(lApp);

                // Each sleep comes while a 30-second scan runs (the second one the resume's).
                lApp.Run("sleep", "wait 1", "resume", "wait 1", "sleep", "near back -60");
                Assert.DoesNotContain("\"Back door\"", lApp.Run("wait 5"));

                lApp.Run("resume");
                Assert.Contains("\"Back door\"", WaitForScreen(lApp, "\"Back door\"", 10));
            }
        }
    }
}
