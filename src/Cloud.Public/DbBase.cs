/*
 * Abstract data access in which subclasses supply only QueryTable and Execute, and every other
 * method is built on those two. Query turns the returned DataTable into a DbArray of DbObject
 * rows. QueryItem and Single return the first row, or an empty DbObject when there are no rows,
 * and ExistsSql only counts rows. Insert and Update build bracketed SQL from the keys of a
 * parameter object and send the same values as parameters, so each key is both a column name and a
 * parameter name.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Cloud.Public
{
    /// <summary>
    /// 数据库访问：查询、执行、按对象插入和更新
    /// </summary>
    public abstract class DbBase
    {
        /// <summary>
        /// 更新条件参数名的前缀，让同一列名可同时出现在数据和条件中
        /// </summary>
        private const string WherePrefix = "w_";

        public abstract DataTable QueryTable(string sql, object param = null);

        public abstract int Execute(string sql, object param);

        public DbArray Query(string sql, object param)
        {
            DataTable table = QueryTable(sql, param);
            DbArray rows = new DbArray();
            foreach (DataRow row in table.Rows)
            {
                DbObject item = new DbObject();
                foreach (DataColumn column in table.Columns)
                    item[column.ColumnName] = row.IsNull(column) ? null : row[column];
                rows.Add(item);
            }
            return rows;
        }

        public DbObject QueryItem(string sql, object param)
        {
            // No rows gives an empty DbObject rather than null, so callers test IsEmpty() instead
            // of checking for null.
            return Query(sql, param).FirstOrDefault() ?? new DbObject();
        }

        public DbObject Single(string sql, object param)
        {
            return QueryItem(sql, param);
        }

        public bool ExistsSql(string sql, object param)
        {
            return QueryTable(sql, param).Rows.Count > 0;
        }

        public int Insert(string table, object data)
        {
            DbObject values = ToDbObject(data);
            // For example, table "bill" with data { code = "A", sure = 1 } gives INSERT INTO
            // [bill] ([code],[sure]) VALUES (@code,@sure).
            string sql = "INSERT INTO [" + table + "] (" + string.Join(",", values.Keys.Select(k => "[" + k + "]"))
                + ") VALUES (" + string.Join(",", values.Keys.Select(k => "@" + k)) + ")";
            return Execute(sql, values);
        }

        public int Update(string table, object data, object where)
        {
            DbObject values = ToDbObject(data);
            DbObject keys = ToDbObject(where);
            // For example, data { sure = 1 } and where { id = "S1" } give UPDATE [t] SET
            // [sure]=@sure WHERE [id]=@w_id.
            string sql = "UPDATE [" + table + "] SET " + string.Join(",", values.Keys.Select(k => "[" + k + "]=@" + k))
                + " WHERE " + string.Join(" AND ", keys.Keys.Select(k => "[" + k + "]=@" + WherePrefix + k));
            // values is a new DbObject made by ToDbObject, so adding the w_ entries leaves the
            // caller's data object unchanged.
            foreach (var key in keys)
                values[WherePrefix + key.Key] = key.Value;
            return Execute(sql, values);
        }

        /// <summary>
        /// 参数对象的值：DbObject 的各项，或其他对象的公共属性
        /// </summary>
        protected static DbObject ToDbObject(object param)
        {
            DbObject values = new DbObject();
            if (param is DbObject entries)
            {
                foreach (var entry in entries)
                    values[entry.Key] = entry.Value;
            }
            else if (param != null)
            {
                // Anonymous objects such as new { id = "S1" } are read through their public
                // instance properties; a null param gives no values.
                foreach (PropertyInfo property in param.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    values[property.Name] = property.GetValue(param);
            }
            return values;
        }
    }
}
