/*
 * Checks the SQL text and parameters the JST data-access classes send, statement by statement.
 * Tests queue answer tables on Server in the order queries read them, make the calls through Db,
 * then inspect Server.Commands by index; inserts and updates read no answer, which decides where
 * each queued row lands. Expect also pins the command count, so adding or reordering a statement
 * shifts every later checked index. Bill tests use BuildBill, which queues four rows and sends
 * header, add, styles, add style, lines, add line, optional refresh, sums and header update in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Cloud.Public;
using Xunit;

namespace CALDEREN.JSTInterface.DataAccess.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so Server and Db come fresh from ServerTest and
    /// index 0 is always the first statement the test itself sends.
    /// </summary>
    public class DataAccessTests : ServerTest
    {
        /// <summary>
        /// Fragments that tell the style-level detail query, grouped by style_id, from the
        /// SKU-level one, grouped by D.[id], in the bill-building sequences.
        /// </summary>
        private const string Style = "GROUP BY D.style_id";
        private const string Sku = "GROUP BY D.[id]";

        /// <summary>
        /// The source query (the first command) locks a row with its lock time and ages a stale lock from that time,
        /// and it and the state updates find a row whose io_id is NULL under the 0 the selection gave it.
        /// </summary>
        private void AssertLockedByKey(string table, string lockTime, params int[] states)
        {
            // DATEDIFF counts hour boundaries, so a lock ages out after somewhere between one and
            // two clock hours; a row whose lock time is NULL is aged from modified instead.
            Assert.Contains("DATEDIFF(HOUR,ISNULL(" + lockTime + ",CONVERT(DATETIME,modified)),GETDATE())>1", Server.Commands[0].Text);
            Assert.Contains("B.io_id=ISNULL(" + table + ".io_id,0))", Server.Commands[0].Text);
            // The state arguments are command indexes, not state values: each named command must
            // end with this key filter, so the update finds the row by order_key and by io_id with
            // NULL read as 0.
            foreach (int state in states)
                Assert.EndsWith("WHERE [order_key]=@order_key and ISNULL([io_id],0) = @io_id", Server.Commands[state].Text);
        }

        [Fact]
        public void Log_WritesInterfaceCallAndProgress()
        {
            var log = new en_LogMessage("jst.sell", "G1", "S1", 1, "ok");
            // Kept to show that SetLogMessage gives the message a new LogID before inserting, and
            // that the inserted @LogID is the new one, not the constructed one.
            string constructed = log.LogID;
            var progress = new en_Progress("P1", "all", "now", 10, 3, 1, "info");
            // The log insert becomes command 0 and the progress insert command 1, both through the
            // same Db.
            new DALog().SetLogMessage(Db, log);
            new DALog().SetProgressState(Db, progress);

            Assert.NotEqual(constructed, log.LogID);
            Assert.Equal("INSERT INTO [lzj_GY_InterfaceLog] ([LogID],[interfaceID],[workGroupID],[workID],[workState],[workMessage]) "
                + "VALUES (@LogID,@interfaceID,@workGroupID,@workID,@workState,@workMessage)", Server.Commands[0].Text);
            Assert.Equal(log.LogID, Param(0, "LogID"));
            Assert.Equal(1, Param(0, "workState"));
            Assert.StartsWith("INSERT INTO [lzj_GY_WorkProgress] ([ProgressID],", Server.Commands[1].Text);
            // OperTime is non-default by the time it is read, and the bound @OperTime is that same
            // value.
            Assert.NotEqual(default, progress.OperTime);
            Assert.Equal(progress.OperTime, Param(1, "OperTime"));
            // ZhxOrder is still bound, as DBNull.Value, rather than left out of the insert.
            Assert.Equal(DBNull.Value, Param(1, "ZhxOrder"));
        }

        [Fact]
        public void Make_ProductionOrderForJst()
        {
            var dao = new DAMake_JST();
            // Three answers in read order: header for GetMake, one line for GetMakeSub, and a
            // one-cell row for the first ChkWmsDpt; the two updates read none, so they do not use
            // up the third row.
            Server.Answer(Row("id", "M1", "o_id", "J1"), Row("nums", 5, "clothingid", "SKU1"), Row("1", 1));
            Assert.Equal("J1", dao.GetMake(Db, new { id = "M1" }).GetString("o_id"));
            Assert.Equal("SKU1", Assert.Single(dao.GetMakeSub(Db, new { id = "M1" })).GetString("clothingid"));
            Assert.Equal(0, dao.EditMakejst(Db, "M1", "J9"));
            dao.EditUnSureMakejst(Db, "M1");
            Assert.True(dao.ChkWmsDpt(Db, "D1"));
            // With nothing left queued the D2 depot query finds no row: a returned row makes
            // ChkWmsDpt true, no row makes it false.
            Assert.False(dao.ChkWmsDpt(Db, "D2"));

            Expect("FROM dbo.u_make a", "FROM     dbo.u_makesub a", "UPDATE dbo.u_make SET jst_id=@jst_id", "UPDATE dbo.u_make SET jst_updatedate",
                "from [b_depot] where id=@depot_id", "from [b_depot]");
            // Commands run in call order, 0 to 5, so EditMakejst is 2, EditUnSureMakejst 3 and the
            // D1 check 4.
            Assert.Equal("J9", Param(2, "jst_id"));
            Assert.Equal("M1", Param(3, "id"));
            Assert.Equal("D1", Param(4, "depot_id"));
        }

        [Fact]
        public void Moveplan_TransferPlanForJst()
        {
            var dao = new DAMoveplan_JST();
            Server.Answer(Row("id", "MP1", "setec_depotid", "W1"), Row("nums", 5, "clothingid", "SKU1"), Row("1", 1));
            Assert.Equal("W1", dao.GetMoveplan(Db, new { id = "MP1" }).GetString("setec_depotid"));
            Assert.Single(dao.GetMoveplanSub(Db, new { id = "MP1" }));
            dao.EditMoveplanjst(Db, "MP1");
            Assert.True(dao.ChkWmsDpt(Db, "D1"));

            Expect("FROM  dbo.u_moveplan a", "FROM dbo.u_moveplansub a", "UPDATE dbo.u_moveplan SET", "from [b_depot]");
            // EditMoveplanjst takes no JST id, so only the plan id is checked on its update at
            // command 2.
            Assert.Equal("MP1", Param(2, "id"));
        }

        [Fact]
        public void Outdepotplan_OutboundPlanForJst()
        {
            var dao = new DAOutdepotplan_JST();
            Server.Answer(Row("id", "OP1", "po_id", 0), Row("nums", 5, "clothingid", "SKU1"), Row("1", 1));
            // The po_id answered as an int 0 reads back through GetInt32 unchanged.
            Assert.Equal(0, dao.GetOutdepotplan(Db, new { id = "OP1" }).GetInt32("po_id"));
            Assert.Single(dao.GetOutdepotplanSub(Db, new { id = "OP1" }));
            dao.EditOutdepotplanjst(Db, "OP1", "J9");
            Assert.True(dao.ChkWmsDpt(Db, "D1"));

            Expect("FROM  dbo.u_outdepotplan a", "FROM dbo.u_outdepotplansub a", "UPDATE dbo.u_outdepotplan SET jst_id=@jst_id", "from [b_depot]");
            Assert.Equal("J9", Param(2, "jst_id"));
        }

        [Fact]
        public void Outindentset_OutgoingTransferForJst()
        {
            var dao = new DAOutindentset_JST();
            Server.Answer(Row("id", "OI1", "get_name", "Wang"), Row("nums", 5, "clothingid", "SKU1"), Row("1", 1));
            // The header row's id OI1 differs from the OS1 key: GetOutindent finds the transfer by
            // its source bill (a.cz_id=@id), while GetOutindentSub takes the transfer's own id as
            // a plain string.
            Assert.Equal("Wang", dao.GetOutindent(Db, new { id = "OS1" }).GetString("get_name"));
            Assert.Single(dao.GetOutindentSub(Db, "OI1"));
            dao.EditOutindentsetjst(Db, "OI1", "J9");
            Assert.True(dao.ChkWmsDpt(Db, "D1"));

            Expect("WHERE a.cz_id=@id", "FROM dbo.u_outindentsub a", "UPDATE dbo.u_outindent SET jst_id=@jst_id", "from [b_depot]");
            Assert.Equal("OS1", Param(0, "id"));
            Assert.Equal("OI1", Param(1, "id"));
        }

        [Fact]
        public void Sell_ShipmentToPickInJst()
        {
            var dao = new DASell_JST();
            Server.Answer(Row("id", "S1", "token", "T"), Row("nums", 5, "clothingid", "SKU1"), Row("1", 1));
            Assert.Equal("T", dao.GetSell(Db, new { id = "S1" }).GetString("token"));
            Assert.Single(dao.GetSellSub(Db, new { id = "S1" }));
            dao.EditSelljst(Db, "S1", "J9");
            Assert.True(dao.ChkWmsDpt(Db, "D1"));

            Expect("FROM dbo.u_sell a", "FROM dbo.u_sellsub a", "UPDATE dbo.u_sell SET jst_id=@jst_id", "from [b_depot]");
            Assert.Equal("J9", Param(2, "jst_id"));
        }

        [Fact]
        public void SellAdd_JstSalesToShipment()
        {
            var dao = new DASellAdd();
            // issell=10 is the marker the source query writes in command 0, and Get_JST_Sell
            // selects by it together with order_key and io_id.
            var key = new { order_key = "K1", io_id = 0, issell = 10 };
            Server.Answer(Row("order_key", "K1", "io_id", 0, "depotid", "D1"));
            // Command 0 both claims rows, setting issell=10 and stamping selldate, and returns
            // them; the single queued row is what it returns.
            Assert.Equal("K1", dao.Sel_JSTSellSource(Db).Rows[0]["order_key"]);
            // BuildBill queues its four rows after the source row was read; with no refresh step
            // the bill commands run 1 to 8 and the state update is 9.
            BuildBill(() => dao.Get_JST_Sell(Db, key), b => dao.Add_JST_Sell(Db, b), () => dao.Get_JST_SellStyle(Db, key),
                s => dao.Add_JST_SellStyle(Db, s), () => dao.Get_JST_SellSku(Db, key), l => dao.Add_JST_SellSub(Db, l), null,
                () => dao.Get_JST_SellSummany(Db, "B1"), b => dao.Update_JST_Summany(Db, b, "B1"));
            dao.Edit_JST_SellState(Db, new { ISSell = 1, sellid = "B1", order_key = "K1", io_id = 0 });

            Expect("UPDATE BRILARO_JST_Sell SET issell=10,selldate=GETDATE() WHERE", "A.[order_key]=@order_key", "INSERT INTO [u_sell] ", Style, "INSERT INTO [u_sellstyle] ",
                Sku, "INSERT INTO [u_sellsub] ", "FROM\n                                    u_sellsub", "UPDATE [u_sell] SET", "UPDATE [dbo].BRILARO_JST_Sell SET ISSell");
            AssertLockedByKey("BRILARO_JST_Sell", "selldate", 9);
            Assert.Equal("K1", Param(1, "order_key"));
            Assert.Equal(10, Param(1, "issell"));
            // The insert names exactly the keys of the bill object: bill and cz_id from the
            // answered header plus the id BuildBill set, so its column list follows what the
            // header query returns.
            Assert.Equal("INSERT INTO [u_sell] ([bill],[cz_id],[id]) VALUES (@bill,@cz_id,@id)", Server.Commands[2].Text);
            // A null cz_id from the header is written as DBNull.Value.
            Assert.Equal(DBNull.Value, Param(2, "cz_id"));
            // Style rows carry the bill id as code, set by BuildBill before each add.
            Assert.Equal("B1", Param(4, "code"));
            Assert.Equal("B1", Param(9, "sellid"));
        }

        [Fact]
        public void OutindentAdd_JstReturnsToTransfer()
        {
            var dao = new DAOutindentAdd();
            var key = new { order_key = "K1", io_id = 0, isout = 10 };
            Server.Answer(Row("order_key", "K1", "io_id", 0, "depotid", "D1"));
            Assert.Equal(1, dao.Sel_JSTOutindentSource(Db).Rows.Count);
            BuildBill(() => dao.Get_JST_Outindent(Db, key), b => dao.AddGYOutindent(Db, b), () => dao.Get_JST_RetSellStyle(Db, key),
                s => dao.Add_u_outindentsetstyle(Db, s), () => dao.Get_JST_RetSellSub(Db, key), l => dao.Add_u_outindentsetsub(Db, l), null,
                () => dao.GetOutindentSummany(Db, "B1"), b => dao.UpdateOutindentSummany(Db, b, "B1"));
            // Binds both bill ids for the return's state update; outgetid is checked on command 9.
            dao.EditOutindentState(Db, new { isout = 1, outsetid = "B1", outgetid = "G1", order_key = "K1", io_id = 0 });
            // Queued only after BuildBill's four rows are used, so getOutindentset, command 10, is
            // what reads it.
            Server.Answer(Row("id", "B1", "code", "TH1"));
            Assert.Equal("TH1", dao.getOutindentset(Db, "B1").GetString("code"));
            dao.SetOutindentsetSub(Db, "B1", "G1");

            Expect("UPDATE BRILARO_JST_RetSell SET isout=10,outdate=GETDATE() WHERE", "ISNULL(A.isout, 0)=@isout", "INSERT INTO [u_outindentset] ", Style,
                "INSERT INTO [u_outindentsetstyle] ", Sku, "INSERT INTO [u_outindentsetsub] ", "u_outindentsetsub\n", "UPDATE [u_outindentset] SET",
                "UPDATE [dbo].BRILARO_JST_RETSell SET isout", "select * from u_outindentset", "INSERT INTO u_outindentsub");
            AssertLockedByKey("BRILARO_JST_RetSell", "outdate", 9);
            // SetOutindentsetSub copies cost and price columns row by row; the whitespace is
            // matched exactly, so reformatting that SQL breaks this check.
            Assert.Contains("a.j_cost,\n\ta.j_price,a.x_price,", Server.Commands[11].Text);
            Assert.Equal(10, Param(1, "isout"));
            Assert.Equal("G1", Param(9, "outgetid"));
            Assert.Equal("B1", Param(11, "id"));
            // The new lines get the set's id as @id and the given G1 as @code.
            Assert.Equal("G1", Param(11, "code"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RetailAdd_ShippedSalesAndReturnsToRetail(bool returns)
        {
            var sale = new DARetailAdd();
            var back = new DARetRetailAdd();
            // One key object serves both directions: the sale path reads the u_sell_* members and
            // the return path the u_outset_* members, as commands 1 and 5 show.
            var key = new { u_sell_code = "FH1", u_sell_id = "S1", u_outset_code = "TH1", u_outset_id = "T1" };
            var state = new { isretail = 1, retailid = "B1", order_key = "K1", io_id = 0 };
            // Read by the source query of whichever class runs.
            Server.Answer(Row("order_key", "K1", "io_id", 0));
            Assert.Equal("K1", (returns ? back.Sel_JSTOutRetailSource(Db) : sale.Sel_JSTRetailSource(Db)).Rows[0]["order_key"]);
            // sum is null on both paths, so BuildBill's fourth queued row is read by
            // Update_u_retail_Summany itself, which queries u_retailsub (command 7) before writing
            // the header (command 8).
            if (returns)
                BuildBill(() => back.Get_u_outindentset(Db, key), b => back.AddRetSellRetail(Db, b), () => back.Get_u_outindentset_style(Db, key),
                    s => back.Add_u_retailstyle(Db, s), () => back.Get_u_outindentset_sub(Db, key), l => back.Add_u_retailsub(Db, l), null, null,
                    b => back.Update_u_retail_Summany(Db, "B1"));
            else
                BuildBill(() => sale.Get_u_sell(Db, key), b => sale.AddSellRetail(Db, b), () => sale.Get_u_sellstyle(Db, key),
                    s => sale.Add_u_retailstyle(Db, s), () => sale.Get_u_sellsub(Db, key), l => sale.Add_u_retailsub(Db, l), null, null,
                    b => sale.Update_u_retail_Summany(Db, "B1"));
            // Returns send a second state statement, command 10, setting isretail to 0, so this
            // path has one command more.
            if (returns)
            {
                back.EditJSTRetRetailState(Db, state);
                back.BackJSTRetRetailState(Db, state);
            }
            else
                sale.EditJSTRetailState(Db, state);

            // The retail sources carry the LZJ_ prefix, unlike the BRILARO_ tables of the two add
            // tests above.
            string source = returns ? "LZJ_JST_RetSell" : "LZJ_JST_Sell";
            string bill = returns ? "u_outindentset" : "u_sell";
            var sent = new List<string> { "UPDATE " + source + " SET isretail=10,retaildate=GETDATE() WHERE", "[dbo].[" + bill + "] A", "INSERT INTO [u_retail] ",
                "[dbo].[" + bill + "style] A", "INSERT INTO [u_retailstyle] ", "[dbo].[" + bill + "sub] A", "INSERT INTO [u_retailsub] ",
                "from u_retailsub where code=@code",
                "UPDATE [u_retail] SET [znums]=@znums,[spsums]=@spsums,[jcsums]=@jcsums,[xpsums]=@xpsums,[jpsums]=@jpsums,[real_pay]=@real_pay WHERE [id]=@w_id",
                "SET isretail =@isretail" };
            if (returns)
                sent.Add("SET isretail =0 WHERE");
            Expect(sent.ToArray());
            // Both state statements, 9 and also 10 when returning, must end with the order_key and
            // io_id filter.
            AssertLockedByKey(source, "retaildate", returns ? new[] { 9, 10 } : new[] { 9 });
            Assert.Equal(returns ? "TH1" : "FH1", Param(1, returns ? "u_outset_code" : "u_sell_code"));
            Assert.Equal(returns ? "T1" : "S1", Param(5, returns ? "u_outset_id" : "u_sell_id"));
            Assert.Equal("B1", Param(7, "code"));
            // From BuildBill's sums row: spsums 200 and jpsums 150; real_pay is bound as 200,
            // equal to spsums here.
            Assert.Equal(200m, Param(8, "spsums"));
            Assert.Equal(200m, Param(8, "real_pay"));
            Assert.Equal(150m, Param(8, "jpsums"));
            Assert.Equal("B1", Param(8, "w_id"));
            Assert.Equal("B1", Param(9, "retailid"));
        }

        [Fact]
        public void InoutWater_SourceAndState()
        {
            var dao = new DAInoutWater();
            // io_id here is a string, IO1, unlike the int 0 of the other sources.
            Server.Answer(Row("order_key", "K1", "io_id", "IO1"));
            Assert.Equal("IO1", dao.Sel_JSTSource(Db).Rows[0]["io_id"]);
            dao.EditInOutWaterState(Db, new { ISSell = 1, sellid = "S1", order_key = "K1", io_id = "IO1" });

            Expect("FROM     dbo.LZJ_JST_InOutWater A", "UPDATE [dbo].LZJ_JST_InOutWater SET ISSell =@ISSell");
            Assert.Equal("S1", Param(1, "sellid"));
        }

        [Fact]
        public void InoutWater_PurchaseReceipt()
        {
            var dao = new DAInoutWater();
            // The header and both detail queries take the same order_key and io_id, but the header
            // gets 10 and the style and SKU queries 0 as last argument; the refresh makes the sums
            // query command 7.
            BuildBill(() => dao.GetIndepotByMake(Db, "K1", "IO1", 10), b => dao.AddIndepot(Db, b), () => dao.GetIndepotStyle(Db, "K1", "IO1", 0),
                s => dao.AddIndepotStyle(Db, s), () => dao.GetIndepotSku(Db, "K1", "IO1", 0), l => dao.AddIndepotSub(Db, l),
                b => dao.RefreshIndepotPrice(Db, new { id = "B1", cz_id = "M1" }), () => dao.GetIndepotSummany(Db, "B1"),
                b => dao.UpdateIndepotSummany(Db, b, "B1"));
            // Sent after the header update, as command 9, a DELETE on u_indepotsub bound to the
            // bill id B1.
            dao.DeleteInDepotSubByNumsInZero(Db, "B1");
            // Nothing is left queued, so GetIndepotByNone (command 10, the NULL AS cz_id query)
            // gets no row and returns an empty object, not null.
            Assert.True(dao.GetIndepotByNone(Db, "K1", "IO1", 10).IsEmpty());

            Expect("LEFT JOIN dbo.u_make M", "INSERT INTO [u_indepot] ", Style, "INSERT INTO [u_indepotstyle] ", Sku, "INSERT INTO [u_indepotsub] ",
                "FROM dbo.u_indepotstyle s", "u_indepotsub\n", "UPDATE [u_indepot] SET", "DELETE a FROM u_indepotsub", "NULL AS cz_id");
            Assert.Equal("IO1", Param(0, "io_id"));
            Assert.Equal(10, Param(0, "issell"));
            // The refresh at command 6 binds the cz_id passed to it, M1, not the header's null
            // cz_id.
            Assert.Equal("M1", Param(6, "cz_id"));
            Assert.Equal("B1", Param(9, "id"));
        }

        [Fact]
        public void InoutWater_Outbound()
        {
            var dao = new DAInoutWater();
            BuildBill(() => dao.GetOutdepotByPlan(Db, "K1", "IO1", 10), b => dao.AddOutdepot(Db, b), () => dao.GetOutdepotStyle(Db, "K1", "IO1", 0),
                s => dao.AddOutdepotStyle(Db, s), () => dao.GetOutdepotSku(Db, "K1", "IO1", 0), l => dao.AddOutdepotSub(Db, l),
                b => dao.RefreshOutdepotPrice(Db, new { id = "B1", cz_id = "P1" }), () => dao.GetOutdepotSummany(Db, "B1"),
                b => dao.UpdateOutdepotSummany(Db, b, "B1"));
            dao.DeleteOutDepotSubByNumsInZero(Db, "B1");
            // As for receipts: a DELETE on the lines at command 9, then an empty result from the
            // last query.
            Assert.True(dao.GetOutdepotByNone(Db, "K1", "IO1", 10).IsEmpty());

            Expect("LEFT JOIN dbo.u_outdepotplan M", "INSERT INTO [u_Outdepot] ", Style, "INSERT INTO [u_Outdepotstyle] ", Sku,
                "INSERT INTO [u_Outdepotsub] ", "FROM  dbo.u_outdepotplanstyle", "u_Outdepotsub\n", "UPDATE [u_Outdepot] SET",
                "DELETE a FROM u_Outdepotsub", "NULL AS cz_id");
            Assert.Equal("K1", Param(0, "order_key"));
            Assert.Equal("P1", Param(6, "cz_id"));
            Assert.Equal("B1", Param(9, "id"));
        }

        [Fact]
        public void InoutWater_ShipmentFromWater()
        {
            var dao = new DAInoutWater();
            // The add step here clears the shipment's styles instead of inserting a header:
            // b.GetString("id") is the B1 BuildBill set, bound as @id in command 1.
            BuildBill(() => dao.GetSell(Db, "K1", "IO1", 10), b => dao.DeleteSellStySub(Db, b.GetString("id")), () => dao.GetSellStyle(Db, "K1", "IO1", 0),
                s => dao.AddSellStyle(Db, s), () => dao.GetSellSku(Db, "K1", "IO1", 0), l => dao.AddSellSub(Db, l),
                b => dao.RefreshSellPrice(Db, new { id = "B1", cz_id = "Q1" }), () => dao.GetSellSummany(Db, "B1"),
                b => dao.UpdateSellSummany(Db, b, "B1"));
            dao.DeleteSellSubByNumsInZero(Db, "B1");

            Expect("INNER JOIN dbo.u_sell M", "delete from u_sellstyle where code=@id", Style, "INSERT INTO [u_Sellstyle] ", Sku,
                "INSERT INTO [u_Sellsub] ", "FROM  dbo.u_quotastyle", "u_Sellsub\n", "UPDATE [u_Sell] SET", "DELETE a FROM u_Sellsub");
            Assert.Equal("B1", Param(1, "id"));
            Assert.Equal("Q1", Param(6, "cz_id"));
            // The header update writes every key of the bill object, id included, then the sums,
            // and finds the row by @w_id; znums is 2 from the sums row.
            Assert.EndsWith(",[znums]=@znums,[spsums]=@spsums,[jcsums]=@jcsums,[xpsums]=@xpsums,[jpsums]=@jpsums WHERE [id]=@w_id", Server.Commands[8].Text);
            Assert.Equal("B1", Param(8, "id"));
            Assert.Equal("B1", Param(8, "w_id"));
            Assert.Equal(2, Param(8, "znums"));
        }

        [Fact]
        public void InoutWater_OutgoingTransferFromWater()
        {
            var dao = new DAInoutWater();
            // Here too the add step deletes instead of inserting, with B1 given directly.
            BuildBill(() => dao.GetOutindent(Db, "K1", "IO1", 10), b => dao.DeleteOutindentStySub(Db, "B1"), () => dao.GetOutindentStyle(Db, "K1", "IO1", 0),
                s => dao.AddOutindentStyle(Db, s), () => dao.GetOutindentSku(Db, "K1", "IO1", 0), l => dao.AddOutindentSub(Db, l),
                b => dao.RefreshOutindentPrice(Db, new { id = "B1", cz_id = "T1" }), () => dao.GetOutindentSummany(Db, "B1"),
                b => dao.UpdateOutindentSummany(Db, b, "B1"));

            Expect("INNER JOIN dbo.u_Outindent M", "delete from u_Outindentstyle where code=@id", Style, "INSERT INTO [u_Outindentstyle] ", Sku,
                "INSERT INTO [u_Outindentsub] ", "FROM  dbo.u_outindentsetstyle", "u_Outindentsub\n", "UPDATE [u_Outindent] SET");
            Assert.Equal("IO1", Param(0, "io_id"));
            Assert.Equal("T1", Param(6, "cz_id"));
            Assert.Equal("B1", Param(8, "w_id"));
        }

        [Fact]
        public void InoutWater_TransferShortfallIntoShipment()
        {
            var dao = new DAInoutWater();
            // Three answers: a row for existsOutindetnsetcy, a row for existsCy, the sums for
            // updateOutsetSummanry; InsertcyTemptable and both inserts read none, which is why
            // spsums comes back as 30.
            Server.Answer(Row("1", 1), Row("1", 1), Row("znums", 3, "spsums", 30m, "jcsums", 10m, "xpsums", 40m, "jpsums", 20m));
            Assert.True(dao.existsOutindetnsetcy(Db, "TF1"));
            // Returns the name of the table its SELECT INTO creates; the later calls take that
            // name.
            string table = dao.InsertcyTemptable(Db, "TS1", "TF1");
            Assert.True(dao.existsCy(Db, table));
            dao.insertOutsetStyle(Db, table, "S1");
            dao.insertOutsetSub(Db, table, "S1");
            dao.updateOutsetSummanry(Db, "S1");

            // The ## prefix makes it a SQL Server global temporary table, named here by 32
            // lowercase hex digits.
            Assert.Matches("^##[0-9a-f]{32}$", table);
            Expect("cybill_id=@id", "INTO " + table + "\n", "select top 1 1 from " + table, "FROM " + table + " a,", "FROM " + table + " a,",
                "from u_sellsub where code=@code", "UPDATE [u_sell] SET [znums]=@znums");
            Assert.Equal("TS1", Param(1, "tsid"));
            Assert.Equal("TF1", Param(1, "tfid"));
            Assert.Contains("INSERT INTO u_sellstyle", Server.Commands[3].Text);
            // The style insert takes prices as MAX per group, whereas SetOutindentsetSub copies
            // them row by row.
            Assert.Contains("MAX(a.j_cost),\n\tMAX(a.j_price),MAX(a.x_price),", Server.Commands[3].Text);
            Assert.Contains("INSERT INTO u_sellsub", Server.Commands[4].Text);
            Assert.Equal("S1", Param(4, "code"));
            // The 30 from the third queued row, bound on command 6 with the shipment id S1 as
            // @w_id.
            Assert.Equal(30m, Param(6, "spsums"));
            Assert.Equal("S1", Param(6, "w_id"));
        }

        [Fact]
        public void InoutWater_ShopTransferOrSale()
        {
            var dao = new DAInoutWater();
            // Table names are passed in, so the same methods can serve other bill tables; every
            // call here targets the u_outindent family.
            BuildBill(() => dao.GetMoveMSellByMovePlan(Db, "K1", "IO1", 10), b => dao.AddMoveMSell(Db, "u_outindent", b),
                () => dao.GetMoveMSellStyle(Db, "K1", "IO1", 0), s => dao.AddMoveMSellStyle(Db, "u_outindentstyle", s),
                () => dao.GetMoveMSellSku(Db, "K1", "IO1", 0), l => dao.AddMoveMSellSub(Db, "u_outindentsub", l),
                b => dao.RefreshMoveMSellPrice(Db, "u_outindentstyle", "u_outindentsub", new { id = "B1", cz_id = "MP1" }),
                () => dao.GetMoveMSellSummany(Db, "u_outindentsub", "B1"), b => dao.UpdateMoveMSellSummany(Db, "u_outindent", b, "B1"));
            // Queued after BuildBill, read by getMoveOrMsell at command 9, which looks the bill up
            // by the plan id MP1.
            Server.Answer(Row("id", "B1"));
            Assert.Equal("B1", dao.getMoveOrMsell(Db, "u_outindent", "MP1").GetString("id"));
            Assert.True(dao.GetMoveMSellByNone(Db, "K1", "IO1", 10).IsEmpty());

            Expect("INNER JOIN dbo.u_moveplan M", "INSERT INTO [u_outindent] ", Style, "INSERT INTO [u_outindentstyle] ", Sku,
                "INSERT INTO [u_outindentsub] ", "FROM u_outindentstyle s", "u_outindentsub\n", "UPDATE [u_outindent] SET",
                "FROM  view_u_outindent a", "A.link_wh_id = D2.ec_depotid");
            // The refresh also updates discount on the lines, besides reading the style table.
            Assert.Contains("UPDATE u_outindentsub SET discount", Server.Commands[6].Text);
            Assert.Equal("MP1", Param(6, "cz_id"));
            Assert.Equal("MP1", Param(9, "cz_id"));
        }

        [Fact]
        public void InoutWater_StockCount()
        {
            var dao = new DAInoutWater();
            // No refresh step, so the sums query is command 6 and the header update command 7.
            BuildBill(() => dao.GetInventoryByNone(Db, "K1", "IO1", 10), b => dao.AddInventory(Db, b), () => dao.GetInventoryStyle(Db, "K1", "IO1", 0),
                s => dao.AddInventoryStyle(Db, s), () => dao.GetInventorySku(Db, "K1", "IO1", 0), l => dao.AddInventorySub(Db, l), null,
                () => dao.GetInventoryummany(Db, "B1"), b => dao.UpdateInventorySummany(Db, b, "B1"));
            // Type 1 limits the MERGE to this count's styles through the u_inventorystyle join
            // checked at command 8; type 0 in the next test sends it without that join.
            dao.UpdateInventoryCy(Db, "B1", 1);
            dao.UpdateInventoryCyStates(Db, "B1");
            // chkSure writes the given object's members to the named table, here chk_sure, finding
            // the row by @w_id = B1.
            dao.chkSure(Db, "u_inventory", new { chk_sure = 1 }, "B1");

            // Command 2 is the style query, which sums r_qty instead of using the Style grouping.
            Expect("'聚水潭调整' AS salestype", "INSERT INTO [u_inventory] ", "SUM(b.[r_qty]) AS nums", "INSERT INTO [u_inventorystyle] ", Sku,
                "INSERT INTO [u_inventorysub] ", "u_inventorysub\n", "UPDATE [u_inventory] SET", "MERGE dbo.u_inventorysub",
                "UPDATE dbo.u_inventory SET cyref=1", "UPDATE [u_inventory] SET [chk_sure]=@chk_sure WHERE [id]=@w_id");
            Assert.Contains("u_inventorystyle t1,b_clothing t2", Server.Commands[8].Text);
            Assert.Equal("B1", Param(8, "id"));
            Assert.Equal("B1", Param(10, "w_id"));
        }

        [Fact]
        public void InoutWater_StockCountOfOtherTypeCountsWholeDepot()
        {
            // Only one statement is sent, so index 0 is that MERGE.
            new DAInoutWater().UpdateInventoryCy(Db, "B1", 0);

            Expect("MERGE dbo.u_inventorysub");
            Assert.DoesNotContain("u_inventorystyle t1", Server.Commands[0].Text);
        }
    }
}
