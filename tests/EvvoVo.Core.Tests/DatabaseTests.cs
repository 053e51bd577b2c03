/*
 * Tests Database, a project store in a single file. Insert returns an id, and each project can be
 * read back as a Project or as its JSON text. Every saved row carries a stamp that Update compares
 * against to refuse stale writes unless the stamp is null. JsonImporter feeds a folder of project
 * files into the same store and reports files it cannot read.
 */
using System;
using System.IO;
using System.Linq;
using EvvoVo.Core.Domain;
using EvvoVo.Data;

namespace EvvoVo.Core.Tests
{
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, which Dispose deletes recursively. No
        /// database file is shared between tests.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("evvovo-db-").FullName;
        string DbFile => Path.Combine(_dir, "projects.db");

        public void Dispose() => Directory.Delete(_dir, true);

        static Project Boat(string name, string ruleset, double l)
            => new Project { Vessel = { Name = name, L = l }, Ruleset = ruleset };

        [Fact]
        public void Database_CreatesFile_ListsAndLoadsWhatWasSaved()
        {
            var a = Boat("Zephyr", "ISO-12215", 11.5);
            var b = Boat("Albatross", "RINA-HSC", 24.0);
            using var db = new Database(DbFile);
            Assert.True(File.Exists(DbFile));
            long ida = db.Insert(a), idb = db.Insert(b);

            var list = db.ListProjects();
            // Listed by name, not by insertion order.
            Assert.Equal(new[] { "Albatross", "Zephyr" }, list.Select(s => s.Name));
            Assert.Equal(new[] { idb, ida }, list.Select(s => s.Id));
            Assert.Equal("RINA-HSC", list[0].Ruleset);

            var back = db.Load(ida);
            Assert.Equal(11.5, back.Vessel.L);
            // Comparing the serialised form covers every field, not just the length checked above.
            Assert.Equal(ProjectJson.ToJson(a), ProjectJson.ToJson(back));
            Assert.Equal(ProjectJson.ToJson(a), db.LoadJson(ida));
        }

        [Fact]
        public void Database_UpdateWithCurrentStamp_WritesAndMovesStamp()
        {
            using var db = new Database(DbFile);
            var p = Boat("Zephyr", "ISO-12215", 11.5);
            long id = db.Insert(p);
            string stamp = db.LoadStamp(id);

            p.Vessel.L = 12.0;
            db.Update(id, p, stamp, out bool stale);

            Assert.False(stale);
            Assert.NotEqual(stamp, db.LoadStamp(id));
            Assert.Equal(12.0, db.Load(id).Vessel.L);
        }

        [Fact]
        public void Database_UpdateWithOldStamp_IsStaleUntilForced()
        {
            using var db = new Database(DbFile);
            var mine = Boat("Zephyr", "ISO-12215", 11.5);
            long id = db.Insert(mine);
            string old = db.LoadStamp(id);
            // Stands in for a second writer. Its update moves the stamp away from old.
            db.Update(id, Boat("Zephyr", "ISO-12215", 13.0), old, out _);   // saved elsewhere meanwhile
            string theirs = db.LoadJson(id), theirStamp = db.LoadStamp(id);

            mine.Vessel.L = 12.0;
            // The stamp is stale, so nothing is written. Both the stored JSON and the stamp stay
            // as the other writer left them.
            db.Update(id, mine, old, out bool stale);
            Assert.True(stale);
            Assert.Equal(theirs, db.LoadJson(id));
            Assert.Equal(theirStamp, db.LoadStamp(id));

            // A null stamp skips the comparison and overwrites.
            db.Update(id, mine, null, out stale);
            Assert.False(stale);
            Assert.Equal(12.0, db.Load(id).Vessel.L);
        }

        [Fact]
        public void Database_Delete_RemovesTheRow()
        {
            using var db = new Database(DbFile);
            long id = db.Insert(Boat("Zephyr", "ISO-12215", 11.5));
            long keep = db.Insert(Boat("Albatross", "RINA-HSC", 24.0));

            db.Delete(id);

            Assert.Equal(new[] { keep }, db.ListProjects().Select(s => s.Id));
            // A missing id gives null from both loaders instead of throwing.
            Assert.Null(db.Load(id));
            Assert.Null(db.LoadStamp(id));
        }

        [Fact]
        public void Database_ImportFolder_TakesGoodFilesAndReportsBrokenOnes()
        {
            var src = Directory.CreateDirectory(Path.Combine(_dir, "json")).FullName;
            File.WriteAllText(Path.Combine(src, "a.json"), ProjectJson.ToJson(Boat("Zephyr", "ISO-12215", 11.5)));
            File.WriteAllText(Path.Combine(src, "b.json"), ProjectJson.ToJson(Boat("Albatross", "RINA-HSC", 24.0)));
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(src, "c.json"), "{ \"vessel\": { \"name\": ");
            using var db = new Database(DbFile);

            var (imported, failed) = JsonImporter.ImportFolder(db, src);

            // Imported names come in file order. Failures are reported as strings that begin with
            // the file name and a colon.
            Assert.Equal(new[] { "Zephyr", "Albatross" }, imported);
            Assert.Single(failed);
            Assert.StartsWith("c.json: ", failed[0]);
            Assert.Equal(new[] { "Albatross", "Zephyr" }, db.ListProjects().Select(s => s.Name));
        }
    }
}
