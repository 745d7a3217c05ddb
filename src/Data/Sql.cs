using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace GalviNix.Legacy.Data
{
    /// <summary>
    /// SQLite access through DbProviderFactories: System.Data.SQLite where installed, else Mono's
    /// Mono.Data.Sqlite. Values always go in as parameters.
    /// </summary>
    public static class Sql
    {
        static DbProviderFactory _factory;
        static string _conn;

        public static bool On { get { return _factory != null; } }

        public static bool TryInit(string path)
        {
            // Cleared first, so On stays false when no provider opens.
            _factory = null;
            // The order is the preference: System.Data.SQLite wins when both providers load.
            foreach (string invariant in new[] { "System.Data.SQLite", "Mono.Data.Sqlite" })
            {
                try
                {
                    var f = DbProviderFactories.GetFactory(invariant);
                    _conn = "Data Source=" + path + ";Version=3";
                    // One open and close proves both the provider and the database file before the
                    // factory is kept.
                    using (var c = Open(f)) { }
                    _factory = f;
                    return true;
                }
                catch { /* provider absent or unusable: try the next one */ }
            }
            return false;
        }

        /// <summary>
        /// Every call opens a fresh connection that its caller disposes; no connection is held
        /// between calls.
        /// </summary>
        static DbConnection Open(DbProviderFactory f)
        {
            var c = f.CreateConnection();
            c.ConnectionString = _conn;
            c.Open();
            return c;
        }

        static DbCommand Command(DbConnection c, string sql, object[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            // Names follow argument position, so the SQL must use @p0, @p1… in the same order. A
            // null argument becomes SQL NULL.
            for (int i = 0; i < args.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Runs a statement; parameters are named @p0, @p1… in order.</summary>
        public static int Exec(string sql, params object[] args)
        {
            // Needs a successful TryInit; with no factory this throws. Store checks On first.
            using (var c = Open(_factory))
            using (var cmd = Command(c, sql, args)) return cmd.ExecuteNonQuery();
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var c = Open(_factory))
            using (var cmd = Command(c, sql, args)) return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Rows as dictionaries. Numbers come back as invariant-culture strings, so callers that
        /// parse ToString() with the invariant culture read the same value in any culture.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var c = Open(_factory))
            using (var cmd = Command(c, sql, args))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        object v = r.GetValue(i);
                        // Numbers and other IFormattable values become invariant strings, e.g. a
                        // REAL 2.5 is "2.5" and never "2,5".
                        if (v is DBNull) v = null;
                        else if (v is IFormattable) v = ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
                        // When two columns share a name, the later one's value is kept.
                        row[r.GetName(i)] = v;
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
