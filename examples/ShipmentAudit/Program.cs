using System;
using System.Data;
using CALDEREN.JSTInterface.DataAccess;
using Cloud.Public;
using SqlServerStandIn;

// The caller's side: a DbFactory over a connection (in production a SqlConnection; here the stand-in),
// then the DA classes. The stand-in only answers what the server would: the rows queued below.
var server = new StandInConnection();
var db = new DbFactory(server);

new DALog().SetLogMessage(db, new en_LogMessage("jst.sell", "group-1", "S0001", 1, "audit requested"));

server.Answer(
    Row("id", "S0001", "code", "FH0001", "chk_sure", 0, "sure", 0, "setdepot_id", "D01"), // the shipment
    Row("c_count", 3),                                                                    // its lines
    Row("date", new DateTime(2026, 1, 31)),                                               // last stock count
    Row("lockdate", new DateTime(2026, 2, 1)));                                           // depot lock
new DAInoutWater().ChkSure(db, "S0001", new DateTime(2026, 12, 11), "U01", "Zhang San", "checked");

foreach (var command in server.Commands)
{
    Console.WriteLine(command.Text.Trim());
    foreach (var parameter in command.Parameters)
        Console.WriteLine("    @" + parameter.Key + " = " + parameter.Value);
    Console.WriteLine();
}

static DataTable Row(params object[] namesAndValues)
{
    var table = new DataTable();
    for (int i = 0; i < namesAndValues.Length; i += 2)
        table.Columns.Add((string)namesAndValues[i], typeof(object));
    var row = table.NewRow();
    for (int i = 0; i < namesAndValues.Length; i += 2)
        row[i / 2] = namesAndValues[i + 1];
    table.Rows.Add(row);
    return table;
}
