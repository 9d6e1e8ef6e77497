/*
 * These are the row types that DbBase.Query fills. DbObject is a dictionary with case-insensitive
 * keys, and its typed getters go through Value, so a missing column reads the same as a NULL one.
 */
using System;
using System.Collections.Generic;

namespace Cloud.Public
{
    /// <summary>
    /// 一行数据，按列名取值（不区分大小写），NULL 读作 0 / ""
    /// </summary>
    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase)
        { }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        public int GetInt32(string name)
        {
            // A missing or null value gives 0. Likewise, GetString gives "" and GetDateTime gives
            // DateTime.MinValue, and a stored string "3" gives 3.
            return Convert.ToInt32(Value(name));
        }

        public string GetString(string name)
        {
            return Convert.ToString(Value(name));
        }

        public DateTime GetDateTime(string name)
        {
            return Convert.ToDateTime(Value(name));
        }

        private object Value(string name)
        {
            return TryGetValue(name, out object value) ? value : null;
        }
    }

    /// <summary>
    /// 多行数据
    /// </summary>
    public class DbArray : List<DbObject>
    { }
}
