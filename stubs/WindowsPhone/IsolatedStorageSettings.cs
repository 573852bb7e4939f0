// Stand-in for Windows Phone's IsolatedStorageSettings: the application's settings, a dictionary
// kept in the program's isolated store (file __ApplicationSettings). Like the phone's, reading a
// missing key throws KeyNotFoundException, Add throws on a key that exists, Save writes the
// settings, and they are saved again when the program exits.
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static readonly Lazy<IsolatedStorageSettings> applicationSettings = new Lazy<IsolatedStorageSettings>(() => new IsolatedStorageSettings());
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>), new[] { typeof(XElement) });

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists(FileName))
            {
                using (Stream stream = store.OpenFile(FileName, FileMode.Open))
                {
                    values = (Dictionary<string, object>)serializer.ReadObject(stream);
                }
            }
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Save();
        }

        public static IsolatedStorageSettings ApplicationSettings => applicationSettings.Value;

        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }

        public void Add(string key, object value)
        {
            lock (values) values.Add(key, value);
        }

        public bool Contains(string key)
        {
            lock (values) return values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            lock (values) return values.Remove(key);
        }

        public void Save()
        {
            lock (values)
            {
                using (Stream stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(FileName, FileMode.Create))
                {
                    serializer.WriteObject(stream, values);
                }
            }
        }
    }
}
