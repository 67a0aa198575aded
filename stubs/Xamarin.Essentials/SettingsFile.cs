// Stands in for the phone's shared preferences files behind Xamarin.Essentials' Preferences and
// SecureStorage: one XML file of typed entries in FileSystem.AppDataDirectory, as Android keeps
// them (<map><string name="k">v</string><boolean name="k" value="true" /></map>). Every call reads
// or writes the file, so a new data folder or a new process sees what was saved.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
    internal class SettingsFile
    {
        private readonly string mFileName;
        private readonly object mLock = new object();

        public SettingsFile(string aFileName)
        {
            mFileName = aFileName;
        }

        private string FilePath
        {
            get { return Path.Combine(FileSystem.AppDataDirectory, mFileName); }
        }

        private XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("map"));
        }

        private static XElement Find(XDocument aDocument, string aKey)
        {
            return aDocument.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == aKey);
        }

        public bool ContainsKey(string aKey)
        {
            lock (mLock)
            {
                return Find(Load(), aKey) != null;
            }
        }

        public string GetString(string aKey, string aDefaultValue)
        {
            lock (mLock)
            {
                XElement lEntry = Find(Load(), aKey);
                return lEntry != null && lEntry.Name == "string" ? lEntry.Value : aDefaultValue;
            }
        }

        public bool GetBoolean(string aKey, bool aDefaultValue)
        {
            lock (mLock)
            {
                XElement lEntry = Find(Load(), aKey);
                return lEntry != null && lEntry.Name == "boolean" ? (bool)lEntry.Attribute("value") : aDefaultValue;
            }
        }

        public void SetString(string aKey, string aValue)
        {
            // Android's Preferences removes the key when the value is null.
            Save(aKey, aValue == null ? null : new XElement("string", new XAttribute("name", aKey), aValue));
        }

        public void SetBoolean(string aKey, bool aValue)
        {
            Save(aKey, new XElement("boolean", new XAttribute("name", aKey), new XAttribute("value", aValue)));
        }

        public bool Remove(string aKey)
        {
            lock (mLock)
            {
                bool lFound = ContainsKey(aKey);
                Save(aKey, null);
                return lFound;
            }
        }

        private void Save(string aKey, XElement aEntry)
        {
            lock (mLock)
            {
                XDocument lDocument = Load();
                Find(lDocument, aKey)?.Remove();
                if (aEntry != null)
                    lDocument.Root.Add(aEntry);
                lDocument.Save(FilePath);
            }
        }
    }
}
