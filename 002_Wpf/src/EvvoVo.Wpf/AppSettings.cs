/*
 * Keeps two user settings in settings.json under the roaming AppData "EvvoVo" folder. The file is
 * loaded once, when the class is first used, and each property setter rewrites the whole file at
 * once. A missing, unreadable or invalid file gives the defaults (no database path, project id
 * -1), and a failed write is ignored, so the value only lasts for the session.
 */
using System;
using System.IO;
using System.Text.Json;

namespace EvvoVo.Wpf;

public static class AppSettings
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoVo");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    private class Data
    {
        public string? LastDbPath { get; set; }
        public long LastProjectId { get; set; } = -1;
    }

    private static Data _d = Load();

    private static Data Load()
    {
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data(); }
        catch { }
        return new Data();
    }

    private static void Save()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(_d)); }
        catch { }
    }

    public static string? LastDbPath { get => _d.LastDbPath; set { _d.LastDbPath = value; Save(); } }
    public static long LastProjectId { get => _d.LastProjectId; set { _d.LastProjectId = value; Save(); } }
}
