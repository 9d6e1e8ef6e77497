/*
 * Reads confirmed outbound plans (u_outdepotplan) and their lines for pushing to JST. It stores
 * the JST number on the plan after a push and checks whether a depot is a WMS depot. The header's
 * po_id reports any JST number already stored.
 */
using System.Linq;
using Cloud.Public;
using CALDEREN.JSTInterface.SqlServer;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 出库计划单
    /// </summary>
    public class DAOutdepotplan_JST
    {
        #region 获取出库计划单
        /// <summary>
        /// 获取出库计划单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject GetOutdepotplan(DbFactory db, object data)
        {
            // po_id is 0 while jst_id is NULL, so the caller can tell a plan not yet pushed. Both
            // depot and merchant are INNER JOINed: a depot without a merchant row hides the plan.
            // Unconfirmed plans (sure <= 0) are excluded, and comment falls back to '无' when NULL
            // or empty.
            string sql = @"
SELECT
      a.id ,
      b.jst_id AS supplier_id ,
      a.code ,
	  (case isnull(a.comment,'无') when '' then '无' else isnull(a.comment,'无') end) as comment,
      c.ec_depotid ,
      d.merchantid ,
      d.comment AS token ,
      a.depot_id ,
      ISNULL(a.jst_id, 0) AS po_id
FROM  dbo.u_outdepotplan a
      LEFT JOIN dbo.b_supplier b ON a.supplier_id = b.id
      INNER JOIN dbo.b_depot c ON a.depot_id = c.id
      INNER JOIN dbo.b_merchant d ON c.merchant_id = d.id
WHERE a.sure>0 AND a.id=@id
";

            return db.QueryItem(sql, data);
        }
        #endregion

        #region 获取出库计划单明细
        /// <summary>
        /// 获取出库计划单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetOutdepotplanSub(DbFactory db, object p)
        {
            // @id is compared with u_outdepotplansub.code; the lines return quantity and clothing
            // code only.
            string sql = @"
SELECT a.nums,b.clothingid
FROM dbo.u_outdepotplansub a
INNER JOIN dbo.b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE a.code=@id
";

            return db.Query(sql, p);
        }
        #endregion

        #region 更新出库计划单的聚水潭单号
        public int EditOutdepotplanjst(DbFactory db, string id, string jst_id)
        {
            // Appends ' ' plus the JST number to bill, so repeated calls keep adding to it. It
            // also sets jst_type = 1 and both JST timestamps.
            string strSQL = @"UPDATE dbo.u_outdepotplan SET jst_id=@jst_id,jst_crdate=GETDATE(),jst_updatedate=GETDATE(),jst_type=1,bill =ISNULL(bill,'')+' '+@jst_id WHERE id=@id";
            return db.Execute(strSQL, new { id = id, jst_id = jst_id });
        }
        #endregion

        #region 判断聚水潭仓库对应的聚水潭cang_id是否为WMS仓库

        /// <summary>
        /// The depot counts as WMS only when wms_depot_set is 1; NULL or a missing row gives false.
        /// </summary>
        public bool ChkWmsDpt(DbFactory db, string depot_id)
        {
            //判断仓库是否设置为WMS仓库
            if (db.ExistsSql("select 1 from [" + LzjTable.b_depot + "] where id=@depot_id and isnull(wms_depot_set,0)=1 ", new { depot_id = depot_id }))
                return true;

            return false;
        }

        #endregion
    }
}
