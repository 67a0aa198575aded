using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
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

        private class HostContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName aName)
            {
                string lPath = Path.Combine(AppContext.BaseDirectory, aName.Name + ".dll");
                return File.Exists(lPath) && !aName.Name.StartsWith("xunit") ? LoadFromAssemblyPath(lPath) : null;
            }
        }
    }
}
