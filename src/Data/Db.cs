/*
 * Sets up the application data folder at startup and keeps flat key/value settings in memory,
 * rewriting settings.json whole on every change. Init must run first: it fixes the folder that
 * DataDir exposes and the settings path, loads saved settings, then starts Sql and Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalviNix.Legacy.Core;

namespace GalviNix.Legacy.Data
{
    /// <summary>
    /// Local store — galvinix.sqlite and settings.json in the application data folder.
    /// </summary>
    public static class Db
    {
        static string _dir;
        public static string DataDir { get { return _dir; } }

        public static void Init()
        {
            _dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalteZa");
            Directory.CreateDirectory(_dir);
            _settingsFile = System.IO.Path.Combine(_dir, "settings.json");
            if (File.Exists(_settingsFile))
            {
                try
                {
                    // A settings file that fails to read or parse leaves an empty dictionary, and
                    // the next SetSetting overwrites the file with it.
                    _settings = Json.Parse(File.ReadAllText(_settingsFile));
                }
                catch { _settings = new Dictionary<string, object>(); }
            }
            Sql.TryInit(System.IO.Path.Combine(_dir, "galvinix.sqlite"));
            Store.Init();
        }

        // ── Settings — flat JSON store: small values held in memory, persisted to
        //    the data folder whole-file.

        static string _settingsFile;
        static Dictionary<string, object> _settings = new Dictionary<string, object>();

        public static string GetSetting(string key)
        {
            object v;
            // Missing keys and stored nulls both return null; any other value comes back through
            // ToString.
            return _settings.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        public static void SetSetting(string key, string value)
        {
            _settings[key] = value;
            Flush();
        }

        static void Flush()
        {
            try { File.WriteAllText(_settingsFile, Json.Stringify(_settings)); } catch { /* degraded */ }
        }
    }
}
