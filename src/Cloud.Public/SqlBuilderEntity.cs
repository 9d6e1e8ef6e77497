/*
 * Collects SQL in Sql and runs it through the given DbBase. On each Execute, every @@temptable is
 * replaced by this instance's table name, which is "##" plus the 32 hex digits of a new Guid, so
 * each instance gets its own global temporary table.
 */
using System;
using System.Text;

namespace Cloud.Public
{
    /// <summary>
    /// 生成全局临时表的 SQL：语句中的 @@temptable 执行时替换为 TableName
    /// </summary>
    public class SqlBuilderEntity
    {
        private readonly DbBase db;

        public SqlBuilderEntity(DbBase db)
        {
            this.db = db;
            Sql = new StringBuilder();
            TableName = "##" + Guid.NewGuid().ToString("N");
        }

        public StringBuilder Sql { get; private set; }

        public string TableName { get; private set; }

        public int Execute(object param)
        {
            return db.Execute(Sql.ToString().Replace("@@temptable", TableName), param);
        }
    }
}
