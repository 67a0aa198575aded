using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BluetoothDralelin.Tests
{
    // The app started through the host, as its start command does, in a load context of its own so
    // that each session begins with the app's static state new, as a new process would.
    public sealed class AppSession : IDisposable
    {
        private readonly object mHost;
        private readonly MethodInfo mRun;

        public AppSession(string aReadersFile = null, string aIntent = null, string aDataFolder = null)
        {
            DataFolder = aDataFolder ?? Directory.CreateTempSubdirectory("dralelin").FullName;
            Assembly lHostAssembly = new HostContext().LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"));
            Type lHostType = lHostAssembly.GetType("AndroidHost.Host");
            mHost = Activator.CreateInstance(lHostType);
            mRun = lHostType.GetMethod("Run");
            Screen = (string)lHostType.GetMethod("Start").Invoke(mHost, new object[] { DataFolder, aReadersFile, aIntent });
        }

        public string DataFolder { get; }

        public string Screen { get; private set; }

        public string Run(params string[] aCommands)
        {
            foreach (string lCommand in aCommands)
                Screen = (string)mRun.Invoke(mHost, new object[] { lCommand });
            return Screen;
        }

        public void Dispose()
        {
            Run("quit");
        }

        // ---- what the job tests share ----

        // The registration code of the sample's Head office site (readers front and back).
        public const string HeadOfficeCode = "0A0B0C0D1122334455667788";

        // The sample readers file, copied to the test output.
        public static string SampleReaders
        {
            get { return Path.Combine(AppContext.BaseDirectory, "readers.sample.json"); }
        }

        // A readers file of the test's own, in a temporary folder.
        public static string ReadersFile(string aJson)
        {
            string lFile = Path.Combine(Directory.CreateTempSubdirectory("dralelin-readers").FullName, "readers.json");
            File.WriteAllText(lFile, aJson);
            return lFile;
        }

        // Runs the commands, then aPace's command again and again until aDone holds for the screen or
        // aPace gives up: on a loaded machine the app can take longer than the host's settle time.
        // Gives the last screen either way.
        public string Until(Func<string, bool> aDone, Pace aPace, params string[] aCommands)
        {
            return Poll(aDone, aPace, null, aCommands);
        }

        // Until the screen shows aExpected, which it then must; gives that screen.
        public string Shows(string aExpected, Pace aPace, params string[] aCommands)
        {
            string lScreen = Until(s => s.Contains(aExpected), aPace, aCommands);
            Assert.Contains(aExpected, lScreen);
            return lScreen;
        }

        // As Until without commands, but gives everything shown meanwhile: the screen before, then each
        // screen after (with what the readers printed).
        public string Seen(Func<string, bool> aDone, Pace aPace)
        {
            StringBuilder lSeen = new StringBuilder(Screen);
            Poll(aDone, aPace, lSeen, new string[0]);
            return lSeen.ToString();
        }

        // Repeats "wait 1" until the screen holds aText, for at most aSeconds; gives the last screen.
        public string WaitFor(string aText, int aSeconds = 10)
        {
            return Until(s => s.Contains(aText), Pace.Times("wait 1", aSeconds));
        }

        // aSeen and everything shown from now on (the screens and what the readers printed), until
        // aText was shown or aSeconds have passed.
        public string CollectUntil(string aText, int aSeconds = 10, string aSeen = "")
        {
            StringBuilder lSeen = new StringBuilder(aSeen);
            for (int i = 0; i < aSeconds && !lSeen.ToString().Contains(aText); i++)
                lSeen.AppendLine().Append(Run("wait 1"));
            return lSeen.ToString();
        }

        // First start: aCode typed by hand on the registration pages (RegistrationTypePage, waited for
        // at aPace, its "Add manually", then AddUserRegistrationPage) and saved; gives the screen after.
        public string TypeCode(string aCode, Pace aPace)
        {
            Shows("(RegistrationTypePage)", aPace);
            Assert.Contains("(AddUserRegistrationPage)", Run("tap Add manually"));
            return Run("type mRegistrationCodeEntry " + aCode, "tap mSaveButton");
        }

        // First start near the Head office readers: its code typed (TypeCode, at aPace) registers the
        // site; MainPage then lists it with the doors aDoors (waited for at aListed). Gives that screen.
        public string RegisterHeadOffice(Pace aPace, Pace aListed, params string[] aDoors)
        {
            TypeCode(HeadOfficeCode, aPace);
            string lMain = Until(s => s.Contains("(MainPage)") && s.Contains("\"Head office\"") && aDoors.All(d => s.Contains("\"" + d + "\"")), aListed);
            Assert.Contains("(MainPage)", lMain);
            Assert.Contains("\"Head office\"", lMain);
            foreach (string lDoor in aDoors)
                Assert.Contains("\"" + lDoor + "\"", lMain);
            return lMain;
        }

        private string Poll(Func<string, bool> aDone, Pace aPace, StringBuilder aSeen, string[] aCommands)
        {
            Stopwatch lClock = Stopwatch.StartNew();
            string lScreen = Screen;
            foreach (string lCommand in aCommands)
            {
                lScreen = Run(lCommand);
                aSeen?.AppendLine().Append(lScreen);
            }
            for (int i = 0; !aDone(lScreen) && aPace.Goes(i, lClock); i++)
            {
                lScreen = Run(aPace.Command);
                aSeen?.AppendLine().Append(lScreen);
            }
            return lScreen;
        }

        private class HostContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName aName)
            {
                string lPath = Path.Combine(AppContext.BaseDirectory, aName.Name + ".dll");
                return File.Exists(lPath) && !aName.Name.StartsWith("xunit") ? LoadFromAssemblyPath(lPath) : null;
            }
        }
    }

    // How a test looks again while it waits for the app: the command it repeats, at most a number of
    // times or until a time has passed.
    public sealed class Pace
    {
        private readonly int mTimes;
        private readonly double mSeconds;

        private Pace(string aCommand, int aTimes, double aSeconds)
        {
            Command = aCommand;
            mTimes = aTimes;
            mSeconds = aSeconds;
        }

        public string Command { get; }

        // aCommand at most aTimes times.
        public static Pace Times(string aCommand, int aTimes)
        {
            return new Pace(aCommand, aTimes, double.MaxValue);
        }

        // aCommand until aSeconds have passed.
        public static Pace For(string aCommand, double aSeconds)
        {
            return new Pace(aCommand, int.MaxValue, aSeconds);
        }

        // Whether to look again after aTries looks, aClock started before the commands that came first.
        internal bool Goes(int aTries, Stopwatch aClock)
        {
            return aTries < mTimes && aClock.Elapsed.TotalSeconds < mSeconds;
        }
    }

    // Reading the host's screen text.
    public static class ScreenText
    {
        // The n-th view called aName on the screen, n taken from the list row that shows aRowText
        // (views are numbered in screen order, as the host's "name n" takes them).
        public static string InRow(string aScreen, string aRowText, string aName, string aShown = null)
        {
            string lShown = aShown ?? "[" + aName + "]";
            int lText = aScreen.IndexOf("\"" + aRowText + "\"", StringComparison.Ordinal);
            Assert.True(lText >= 0, aRowText + " is not on the screen");
            int lRow = aScreen.LastIndexOf("- item ", lText, StringComparison.Ordinal);
            int lNext = aScreen.IndexOf("- item ", lText, StringComparison.Ordinal);
            string lBefore = aScreen.Substring(0, lRow);
            string lInRow = aScreen.Substring(lRow, (lNext < 0 ? aScreen.Length : lNext) - lRow);
            Assert.Contains(lShown, lInRow);
            return aName + " " + (Count(lBefore, lShown) + 1);
        }

        public static int Count(string aText, string aPart)
        {
            int lCount = 0;
            for (int i = aText.IndexOf(aPart, StringComparison.Ordinal); i >= 0; i = aText.IndexOf(aPart, i + aPart.Length, StringComparison.Ordinal))
                lCount++;
            return lCount;
        }
    }
}
