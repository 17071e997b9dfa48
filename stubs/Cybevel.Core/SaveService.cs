// Stand-in for the Cybevel.Core save service: each tagged object is a DataContract XML file in a
// folder of the application under the user's application-data folder.
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Cybevel.Core.Utility
{
    public interface ISaveService
    {
        bool Exists(string tag);
        void Save<T>(T value, string tag);
        T Load<T>(string tag);
    }

    public class SaveService : ISaveService
    {
        private readonly string folder;

        /// <summary>
        /// A rooted appName is used as the folder itself.
        /// </summary>
        public SaveService(string appName)
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
        }

        private string PathOf(string tag) => Path.Combine(folder, tag + ".xml");

        public bool Exists(string tag) => File.Exists(PathOf(tag));

        public void Save<T>(T value, string tag)
        {
            Directory.CreateDirectory(folder);
            using var stream = File.Create(PathOf(tag));
            new DataContractSerializer(typeof(T)).WriteObject(stream, value);
        }

        public T Load<T>(string tag)
        {
            using var stream = File.OpenRead(PathOf(tag));
            return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
