// Stand-in for the outside database library that src/Program.cs imports. No MongoDB server is
// used: each collection is a JSON array in a file named after its class (CContact.json, ...) in
// the folder that the environment variable DATABASE_FOLDER names, else the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SELDAREX_Database
{
    public class CDatabaseMongo
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };
        private readonly Dictionary<Type, object> _collections = new Dictionary<Type, object>();
        private string _folder;

        public void Initialize()
        {
            _folder = Environment.GetEnvironmentVariable("DATABASE_FOLDER");
            if (string.IsNullOrEmpty(_folder)) _folder = Directory.GetCurrentDirectory();
        }

        public IQueryable<T> Queryable<T>()
        {
            return Collection<T>().AsQueryable();
        }

        /// <summary>
        /// Adds the item when its collection does not hold it yet, then writes the whole
        /// collection back to its file.
        /// </summary>
        public CResult Save<T>(T item)
        {
            try
            {
                List<T> collection = Collection<T>();
                if (!collection.Contains(item)) collection.Add(item);
                File.WriteAllText(PathOf<T>(), JsonSerializer.Serialize(collection, Options));
                return new CResult { Ok = true };
            }
            catch (Exception e)
            {
                return new CResult { Ok = false, ErrorMessage = e.Message };
            }
        }

        // A collection is read once, on first use, and kept, so Save gets the objects that
        // Queryable handed out; a missing file is an empty collection.
        private List<T> Collection<T>()
        {
            if (!_collections.TryGetValue(typeof(T), out object collection))
            {
                string path = PathOf<T>();
                collection = File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) : new List<T>();
                _collections[typeof(T)] = collection;
            }
            return (List<T>)collection;
        }

        private string PathOf<T>()
        {
            return Path.Combine(_folder, typeof(T).Name + ".json");
        }
    }

    public class CResult
    {
        public bool Ok { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CPersonalContact
    {
        public string Guid { get; set; }
        public string UserGuid { get; set; }
        public string PersonGuid { get; set; }
    }

    public class CContact
    {
        public string Guid { get; set; }
        public string PersonGuid { get; set; }
        public bool IsUser { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Company { get; set; }
        public CDirectoryInfos DirectoryInfos { get; set; }
    }

    public class CDirectoryInfos
    {
        public string DirectoryGuid { get; set; }
        public string ExternalKey { get; set; }
    }

    public class CDirectory
    {
        public string Guid { get; set; }
        public string Name { get; set; }
    }
}
