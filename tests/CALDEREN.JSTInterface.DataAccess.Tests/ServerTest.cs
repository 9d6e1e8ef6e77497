using System;
using System.Data;
using System.IO;
using System.Linq;
using Cloud.Public;
using SqlServerStandIn;
using Xunit;

namespace CALDEREN.JSTInterface.DataAccess.Tests
{
    /// <summary>
    /// A DbFactory over the SQL Server stand-in, as a caller makes it, and what the tests read back.
    /// </summary>
    public abstract class ServerTest
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with no commands and no queued
        /// answers.
        /// </summary>
        protected readonly StandInConnection Server = new StandInConnection();
        protected readonly DbFactory Db;

        protected ServerTest()
        {
            Db = new DbFactory(Server);
        }

        /// <summary>One row the server answers: column names and values in turn, null for NULL.</summary>
        protected static DataTable Row(params object[] namesAndValues)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                table.Columns.Add((string)namesAndValues[i], typeof(object));
            // Values go in pairwise order after their names, and a null becomes DBNull.
            table.Rows.Add(Enumerable.Range(0, table.Columns.Count).Select(i => namesAndValues[2 * i + 1] ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>The commands sent, in order, each holding its fragment.</summary>
        protected void Expect(params string[] fragments)
        {
            // The counts must match exactly, so an extra or missing command fails the test even
            // when every fragment is found.
            Assert.Equal(fragments.Length, Server.Commands.Count);
            for (int i = 0; i < fragments.Length; i++)
                Assert.Contains(fragments[i], Server.Commands[i].Text);
        }

        protected object Param(int command, string name)
        {
            return Server.Commands[command].Parameters[name];
        }

        /// <summary>The lines of today's operation log that name the bill.</summary>
        protected static string[] LogLines(string billId)
        {
            // Reads the log file named for the current date under the output folder's Log
            // directory.
            string file = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
            // The id must sit between tabs, so an id that is only part of a field does not match.
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains("\t" + billId + "\t")).ToArray() : new string[0];
        }

        /// <summary>
        /// Builds a bill as its caller does: header, styles, lines, prices, then the sums put back on the header.
        /// </summary>
        protected void BuildBill(Func<DbObject> head, Action<DbObject> add, Func<DbArray> styles, Action<DbObject> addStyle,
            Func<DbArray> skus, Action<DbObject> addSub, Action<DbObject> refresh, Func<DbObject> sum, Action<DbObject> update)
        {
            // Four answers, in the order of the header, style, SKU and sums queries.
            Server.Answer(Row("bill", "O1 IO1", "cz_id", null), Row("style_id", "ST1", "nums", 2), Row("clothing_id", "C1", "nums", 2),
                Row("znums", 2, "spsums", 200m, "jcsums", 100m, "xpsums", 240m, "jpsums", 150m));
            DbObject bill = head();
            Assert.Equal("O1 IO1", bill.GetString("bill"));
            // The id is set before the insert so the header carries it and the styles and lines
            // can take it as code.
            bill["id"] = "B1";
            add(bill);
            foreach (DbObject style in styles())
            {
                style["code"] = "B1";
                addStyle(style);
            }
            foreach (DbObject line in skus())
            {
                line["code"] = "B1";
                addSub(line);
            }
            // The price refresh runs after all lines exist and before the sums are read.
            refresh?.Invoke(bill);
            if (sum != null)
                foreach (var total in sum())
                    bill[total.Key] = total.Value;
            update(bill);
        }
    }
}
