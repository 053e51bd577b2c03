using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using EvvoVo.Core.Domain;

namespace EvvoVo.Data
{
    /// <summary>One row of the project list: the id, and the vessel name and ruleset at the last save.</summary>
    public class ProjectSummary
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Ruleset { get; set; }
    }

    /// <summary>The SQLite file of projects shared by the desktop program and the Rhino panel.
    /// Each project is stored as <see cref="ProjectJson.ToJson"/> text, with an updated_at stamp
    /// that changes on every write so a stale copy can be told from the stored one.</summary>
    public class Database : IDisposable
    {
        const string Schema = @"CREATE TABLE IF NOT EXISTS projects(
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL DEFAULT '',
  ruleset TEXT NOT NULL DEFAULT '',
  json TEXT NOT NULL,
  updated_at TEXT NOT NULL)";

        readonly SqliteConnection _conn;

        public string Path { get; }

        /// <summary>Opens the file, or creates it, and creates the table if it is missing.</summary>
        public Database(string path)
        {
            Path = path;
            // No pooling: Dispose must let go of the file, which the other program may open too.
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _conn.Open();
            Exec(Schema);
        }

        public List<ProjectSummary> ListProjects()
        {
            var list = new List<ProjectSummary>();
            using var cmd = Command("SELECT id, name, ruleset FROM projects ORDER BY name, id");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new ProjectSummary { Id = r.GetInt64(0), Name = r.GetString(1), Ruleset = r.GetString(2) });
            return list;
        }

        /// <summary>The stored project, or null if there is no such row.</summary>
        public Project Load(long id)
        {
            string json = LoadJson(id);
            return json == null ? null : ProjectJson.FromJson(json);
        }

        public string LoadJson(long id) => Scalar("SELECT json FROM projects WHERE id=@id", ("@id", id)) as string;

        public string LoadStamp(long id) => Scalar("SELECT updated_at FROM projects WHERE id=@id", ("@id", id)) as string;

        /// <summary>Stores a new project and returns its id.</summary>
        public long Insert(Project p)
            => (long)Scalar("INSERT INTO projects(name, ruleset, json, updated_at) VALUES(@n, @r, @j, @s); SELECT last_insert_rowid()",
                            Row(p));

        /// <summary>Rewrites the project unless its stamp has moved since <paramref name="expectedStamp"/>
        /// was read: then nothing is written and <paramref name="stale"/> is true. A null stamp forces the
        /// write (and throws if the row is gone).</summary>
        public void Update(long id, Project p, string expectedStamp, out bool stale)
        {
            int n = Exec("UPDATE projects SET name=@n, ruleset=@r, json=@j, updated_at=@s WHERE id=@id AND (@exp IS NULL OR updated_at=@exp)",
                         [.. Row(p), ("@id", id), ("@exp", (object)expectedStamp ?? DBNull.Value)]);
            if (n == 0 && expectedStamp == null) throw new InvalidOperationException($"Project #{id} is not in the database.");
            stale = n == 0;
        }

        public void Delete(long id) => Exec("DELETE FROM projects WHERE id=@id", ("@id", id));

        public void Dispose() => _conn.Dispose();

        // The stamp is the write time to the tick, so two writes in the same second still differ.
        static (string, object)[] Row(Project p) => new (string, object)[]
        {
            ("@n", p.Vessel?.Name ?? ""), ("@r", p.Ruleset ?? ""), ("@j", ProjectJson.ToJson(p)),
            ("@s", DateTime.UtcNow.ToString("o")),
        };

        SqliteCommand Command(string sql, params (string, object)[] args)
        {
            var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
            return cmd;
        }

        int Exec(string sql, params (string, object)[] args)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }

        object Scalar(string sql, params (string, object)[] args)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteScalar();
        }
    }
}
