using System;
using System.Data;
using System.Linq;
using Cloud.Public;
using Xunit;

namespace CALDEREN.JSTInterface.DataAccess.Tests
{
    /// <summary>
    /// Audit (ChkSure) and posting (Sure) of a shipment, which also write the operation log.
    /// </summary>
    public class ShipmentAuditTests : ServerTest
    {
        private static readonly DateTime Date = new DateTime(2026, 12, 11, 15, 30, 0);
        /// <summary>
        /// A fresh id per test keeps LogLines from picking up other tests' lines in the shared
        /// daily log.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N");

        /// <summary>The u_sell row, its columns named in another case than the code reads them.</summary>
        private DataTable Bill(int chkSure, int sure, DateTime chkDate, string czId = null)
        {
            return Row("ID", id, "Code", "FH1", "Chk_Sure", chkSure, "SURE", sure, "Chk_Date", chkDate, "Cz_Id", czId, "SetDepot_Id", "D1");
        }

        [Fact]
        public void ChkSure_AuditsShipment()
        {
            // Answer order: bill, line count, inventory-audit date, lock date, then the
            // picking-list lookup. An empty table means no picking list.
            Server.Answer(Bill(0, 0, Date), Row("c_count", 2), Row("date", Date.AddDays(-1)), Row("lockdate", Date.Date), new DataTable());
            new DAInoutWater().ChkSure(Db, id, Date, "U1", "Li", "checked");

            Expect("select * from u_sell where id = @id", "from u_sellsub where code = @id", "view_u_inventory", "zmlockdate", "u_selljhcode",
                "DELETE a FROM u_Sellsub a WHERE a.code = @id AND a.nums=0",
                "UPDATE [u_sell] SET [states]=@states,[chk_sure]=@chk_sure,[chk_date]=@chk_date,[chk_user]=@chk_user,[chk_name]=@chk_name,[chk_comment]=@chk_comment WHERE [id]=@w_id",
                "UPDATE [u_sellpick] SET [states]=@states WHERE [code]=@w_code");
            Assert.Equal("D1", Param(2, "depot_id"));
            Assert.Equal(id, Param(5, "id"));
            Assert.Equal(1, Param(6, "states"));
            Assert.Equal(Date, Param(6, "chk_date"));
            Assert.Equal("U1", Param(6, "chk_user"));
            Assert.Equal(id, Param(6, "w_id"));
            Assert.Equal(3, Param(7, "states"));
            Assert.Equal(id, Param(7, "w_code"));
            string log = Assert.Single(LogLines(id));
            // The log line holds the user name, the action, the id and the code. The bill is
            // serialized with the column names as read, so the case is "Code".
            Assert.Contains("\tLi\t1021003\tChkSure\t" + id + "\tFH1\t", log);
            Assert.Contains("\"Code\":\"FH1\"", log);
        }

        [Theory]
        [InlineData(0, "单据不存在")]
        [InlineData(1, "单据已审核")]
        [InlineData(2, "单据已登帐")]
        [InlineData(3, "没有单据明细")]
        [InlineData(4, "盘点单审核")]
        [InlineData(5, "发货地已锁帐")]
        [InlineData(6, "已合并生成捡货单")]
        public void ChkSure_Refuses(int fault, string message)
        {
            // Each fault changes one answer. An audit date on the same day, or a lock date after
            // the bill date, is refused. The day before and the same lock date pass.
            Server.Answer(fault == 0 ? new DataTable() : Bill(fault == 1 ? 1 : 0, fault == 2 ? 1 : 0, Date), Row("c_count", fault == 3 ? 0 : 2),
                Row("date", fault == 4 ? Date.Date : Date.AddDays(-1)), Row("lockdate", fault == 5 ? Date.AddDays(1) : Date.Date),
                fault == 6 ? Row("id", "JH1") : new DataTable());

            var refusal = Assert.Throws<ResultException>(() => new DAInoutWater().ChkSure(Db, id, Date, "U1", "Li", ""));
            Assert.Contains(message, refusal.Message);
            // A refusal may only have read. No command other than a select was sent.
            Assert.DoesNotContain(Server.Commands, c => !c.Text.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase));
            Assert.Empty(LogLines(id));
        }

        [Fact]
        public void ChkSure_SkipsPickingListCheckWhenNotAsked()
        {
            // A picking list exists but the check is switched off, so the audit goes ahead.
            Server.Answer(Bill(0, 0, Date), Row("c_count", 2), Row("date", Date.AddDays(-1)), Row("lockdate", Date.Date), Row("id", "JH1"));
            new DAInoutWater().ChkSure(Db, id, Date, "U1", "Li", "", false);

            Assert.DoesNotContain(Server.Commands, c => c.Text.Contains("u_selljhcode"));
            Assert.Contains(Server.Commands, c => c.Text.StartsWith("UPDATE [u_sell] "));
        }

        [Theory]
        [InlineData(1, "按款式退货日期计算", "c_myn_oc_s_mchstyle c")]
        [InlineData(1, "按单据退货日期计算", "DATEADD(DAY,c.[DAYS],@date)")]
        [InlineData(0, "按款式退货日期计算", null)]
        [InlineData(1, "", null)]
        public void Sure_PostsShipment(int backControl, string calcName, string returnDates)
        {
            // Sure does not count lines. After the dates it reads the return-control settings.
            Server.Answer(Bill(1, 0, Date.Date), Row("date", Date.AddDays(-1)), Row("lockdate", Date.Date),
                Row("by_back_control", backControl, "back_control_type", "按季节控制可退金额", "calc_name", calcName));
            new DAInoutWater().Sure(Db, id, Date, "U1", "Li", "posted", true);

            // With no cz_id, no quota check is made.
            Assert.DoesNotContain(Server.Commands, c => c.Text.Contains("u_quota"));
            var posted = Server.Commands.Single(c => c.Text.StartsWith("UPDATE [u_sell] SET [states]=@states,[sure]=@sure,[sure_date]=@sure_date,"));
            Assert.Equal(2, posted.Parameters["states"]);
            Assert.Equal("U1", posted.Parameters["sure_user"]);
            Assert.Equal(id, posted.Parameters["w_id"]);
            var sync = Server.Commands.Single(c => c.Text == "exec [dbo].[proc_sure_sync_sell] @bill_id,@states");
            Assert.Equal(id, sync.Parameters["bill_id"]);
            Assert.Equal(2, sync.Parameters["states"]);
            Assert.Equal(4, Server.Commands.Single(c => c.Text.StartsWith("UPDATE [u_sellpick] ")).Parameters["states"]);
            Assert.Equal(id, Server.Commands.Single(c => c.Text.Contains("c_myn_oc_type")).Parameters["id"]);
            var dates = Server.Commands.Where(c => c.Text.Contains("SET A.nums_enddate=b.nums_enddate")).ToList();
            // Return dates are set only when return control is on and a calculation name is given.
            if (returnDates == null)
                Assert.Empty(dates);
            else
                Assert.Contains(returnDates, Assert.Single(dates).Text);
            Assert.Contains("\tSure\t" + id + "\t", Assert.Single(LogLines(id)));
        }

        [Theory]
        [InlineData(1, "单据没有审核")]
        [InlineData(2, "单据已登帐")]
        [InlineData(3, "登帐日期不能小于审核日期")]
        [InlineData(4, "参照的配货单已结案")]
        [InlineData(5, "盘点单审核")]
        [InlineData(6, "发货地已锁帐")]
        public void Sure_Refuses(int fault, string message)
        {
            // Fault 3 dates the audit after the posting date. Fault 4 gives the bill a quota
            // source, whose query takes the next answer before the dates.
            Server.Answer(Bill(fault == 1 ? 0 : 1, fault == 2 ? 1 : 0, fault == 3 ? Date.AddDays(1) : Date.Date, fault == 4 ? "Q1" : null));
            if (fault == 4)
                Server.Answer(Row("id", "Q1"));
            Server.Answer(Row("date", fault == 5 ? Date.Date : Date.AddDays(-1)), Row("lockdate", fault == 6 ? Date.AddDays(1) : Date.Date));

            var refusal = Assert.Throws<ResultException>(() => new DAInoutWater().Sure(Db, id, Date, "U1", "Li", "", true));
            Assert.Contains(message, refusal.Message);
            if (fault == 4)
                Assert.Equal("Q1", Server.Commands.Single(c => c.Text.Contains("u_quota")).Parameters["cz_id"]);
            Assert.DoesNotContain(Server.Commands, c => !c.Text.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase));
            Assert.Empty(LogLines(id));
        }
    }
}
