/*
 * Runs DbBase's queries and statements on one ADO.NET connection. Every call goes through
 * CreateCommand, which opens the connection if it is not open and binds each entry of the
 * parameter object as @name. Nothing here closes the connection, so later calls share its session.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Cloud.Public
{
    /// <summary>
    /// 在给定的 ADO.NET 连接上执行；连接首次使用时打开，之后一直保持（临时表依赖同一连接）
    /// </summary>
    public class DbFactory : DbBase
    {
        private readonly DbConnection connection;

        public DbFactory(DbConnection connection)
        {
            this.connection = connection;
        }

        public override DataTable QueryTable(string sql, object param = null)
        {
            using (DbCommand command = CreateCommand(sql, param))
            using (DbDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                // Load reads the whole result set before the using blocks dispose the reader and
                // the command.
                table.Load(reader);
                return table;
            }
        }

        public override int Execute(string sql, object param)
        {
            using (DbCommand command = CreateCommand(sql, param))
            {
                return command.ExecuteNonQuery();
            }
        }

        private DbCommand CreateCommand(string sql, object param)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var entry in ToDbObject(param))
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@" + entry.Key;
                // Null is sent as DBNull.Value, because a parameter whose Value is null is treated
                // by SqlClient as not supplied.
                parameter.Value = entry.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
