// Stand-in for Microsoft SQL Server, which does not run on these machines: a DbConnection that runs
// nothing. It records every command it is sent (text and parameters), answers each reader with the
// next DataTable its caller queued (an empty table when none is), and, as the server does, refuses a
// command whose text uses an @name that is not bound.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// A command the server received: its text and its parameters by name, without the @.
    /// </summary>
    public record SentCommand(string Text, IReadOnlyDictionary<string, object> Parameters);

    public class StandInConnection : DbConnection
    {
        private readonly Queue<DataTable> answers = new Queue<DataTable>();
        private ConnectionState state = ConnectionState.Closed;

        public List<SentCommand> Commands { get; } = new List<SentCommand>();

        /// <summary>
        /// Queues the tables that the next queries are answered with, in order.
        /// </summary>
        public void Answer(params DataTable[] tables)
        {
            foreach (DataTable table in tables)
                answers.Enqueue(table);
        }

        internal DataTable Receive(StandInCommand command, bool query)
        {
            string text = Regex.Replace(command.CommandText, "--[^\n]*", "");
            var bound = command.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);
            foreach (Match used in Regex.Matches(text, @"(?<!@)@(?!@)(\w+)"))
                if (!bound.ContainsKey(used.Groups[1].Value))
                    throw new StandInException("Must declare the scalar variable \"" + used.Value + "\".");
            Commands.Add(new SentCommand(command.CommandText, bound));
            // Any query is answered with the next queued table whatever its SQL, unlike a real
            // server. A non-query does not use up a queued table.
            return query && answers.Count > 0 ? answers.Dequeue() : new DataTable();
        }

        public override string ConnectionString { get; set; } = "";
        public override string Database => "stand-in";
        public override string DataSource => "stand-in";
        public override string ServerVersion => "0";
        public override ConnectionState State => state;
        /// <summary>
        /// Open only sets the state and connects to nothing, so it cannot fail as
        /// SqlConnection.Open can.
        /// </summary>
        public override void Open() => state = ConnectionState.Open;
        public override void Close() => state = ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        /// <summary>
        /// This throws, unlike SqlConnection, which starts a transaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };
    }

    public class StandInException : DbException
    {
        public StandInException(string message) : base(message) { }
    }

    public class StandInCommand : DbCommand
    {
        private readonly StandInParameterCollection parameters = new StandInParameterCollection();

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;

        private DataTable Send(bool query)
        {
            if (Connection?.State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            return ((StandInConnection)Connection).Receive(this, query);
        }

        public override int ExecuteNonQuery()
        {
            Send(false);
            // This always returns 0, whereas SqlCommand returns the number of rows affected, so
            // DbBase.Execute, Insert and Update give 0 here.
            return 0;
        }

        /// <summary>
        /// This throws, unlike SqlCommand, which returns the first column of the first row.
        /// </summary>
        public override object ExecuteScalar() => throw new NotSupportedException();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Send(true).CreateDataReader();
        protected override DbParameter CreateDbParameter() => new StandInParameter();
        public override void Cancel() { }
        public override void Prepare() { }
    }

    public class StandInParameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { }
    }

    public class StandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((System.Collections.ICollection)items).CopyTo(array, index);
        public override System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
    }
}
