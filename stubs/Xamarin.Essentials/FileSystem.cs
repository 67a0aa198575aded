// Stands in for Xamarin.Essentials.FileSystem: the app's private data folder. Here it is the
// user's local data folder (XDG_DATA_HOME when set), created when missing.
using System;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create); }
        }
    }
}
