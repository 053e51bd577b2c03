using System;
using System.Collections.Generic;
using System.IO;
using EvvoVo.Core.Domain;

namespace EvvoVo.Data
{
    /// <summary>Brings project files from disk into the database.</summary>
    public static class JsonImporter
    {
        /// <summary>Inserts every *.json project file in the folder. Returns the names of the
        /// projects imported, and the files that could not be read ("file: message").</summary>
        public static (List<string> Imported, List<string> Failed) ImportFolder(Database db, string folder)
        {
            var imported = new List<string>();
            var failed = new List<string>();
            var files = Directory.GetFiles(folder, "*.json");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                try
                {
                    var p = ProjectJson.FromJson(File.ReadAllText(file));
                    db.Insert(p);
                    imported.Add(p.Vessel.Name);
                }
                catch (Exception ex) { failed.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            return (imported, failed);
        }
    }
}
