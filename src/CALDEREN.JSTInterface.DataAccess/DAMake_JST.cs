/*
 * Reads and updates production dispatch orders (u_make) for pushing to JST. GetMake loads the
 * header, with supplier, depot and merchant data joined in. GetMakeSub loads its detail lines.
 * EditMakejst records the returned JST number once a push succeeds, and EditUnSureMakejst
 * refreshes only the last-update time. ChkWmsDpt tells whether a depot is flagged as a WMS depot.
 */
using System.Linq;
using Cloud.Public;
using CALDEREN.JSTInterface.SqlServer;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 生产调度单
    /// </summary>
    public class DAMake_JST
    {
        #region 获取生产指令单
        /// <summary>
        /// 获取生产指令单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject GetMake(DbFactory db, object data)
        {
            // The comment column comes back as '无' when it is NULL or empty. Style 120 gives
            // yyyy-mm-dd hh:mi:ss, so VARCHAR(10) keeps only the date (2024-03-05) and VARCHAR(23)
            // keeps the full time. The INNER JOIN on depot drops an order whose depot row is
            // missing; the LEFT JOINs leave supplier_id, merchantid and token NULL when there is
            // no match.
            string sql = @"
SELECT
     a.id ,
     CONVERT(VARCHAR(10), a.set_date, 120) AS set_date ,
     a.sure_name ,
     CONVERT(VARCHAR(23), a.sure_date, 120) AS sure_date ,
	 (case isnull(a.comment,'无') when '' then '无' else isnull(a.comment,'无') end) as comment,
     b.jst_id AS supplier_id ,
     a.jst_id AS o_id ,
     a.depot_id ,
     d.merchantid ,
     d.comment AS token ,
     a.code
FROM dbo.u_make a
     LEFT JOIN dbo.b_supplier b ON a.supplier_id = b.id
     INNER JOIN dbo.b_depot c ON a.depot_id = c.id
     LEFT JOIN dbo.b_merchant d ON c.merchant_id = d.id
WHERE a.id=@id
";
            return db.QueryItem(sql, data);
        }
        #endregion

        #region 获取生产指令单明细
        /// <summary>
        /// 获取生产指令单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetMakeSub(DbFactory db, object p)
        {
            // The @id value is matched against u_makesub.code, not an id column. get_date is cast
            // to DATETIME and formatted with style 120; with no u_makestyle match it becomes ''.
            // Unmatched lines have a NULL boxid, so they sort first.
            string sql = @"
SELECT
         --C.boxid ,
         a.nums ,
         b.clothingid ,
         a.s_price ,
         ISNULL(CONVERT(VARCHAR(23), CONVERT(DATETIME, C.get_date), 120), '') AS plan_arrive_date ,
         ISNULL(a.comment, '') AS remark
FROM     dbo.u_makesub a
         INNER JOIN dbo.b_clothing b ( NOLOCK ) ON a.clothing_id = b.id
         LEFT JOIN u_makestyle C ( NOLOCK ) ON a.code = C.code AND b.style_id = C.style_id
WHERE    a.code = @id
ORDER BY C.boxid
";
            return db.Query(sql, p);
        }
        #endregion

        #region 更新生产调度单的聚水潭单号
        public int EditMakejst(DbFactory db, string id, string jst_id)
        {
            // The new JST number is appended to bill after a space: bill 'A' with jst_id '123'
            // becomes 'A 123', and a NULL bill gives ' 123'. Calling this again for the same order
            // appends again. jst_type is set to 1 and both JST timestamps are reset.
            string strSQL = @"UPDATE dbo.u_make SET jst_id=@jst_id,jst_crdate=GETDATE(),jst_updatedate=GETDATE(),jst_type=1,bill = ISNULL(bill,'')+' '+@jst_id  WHERE id=@id";
            return db.Execute(strSQL, new { id = id, jst_id = jst_id });
        }
        #endregion

        #region 更新已确认生产调度单的最近一次聚水潭的修改时间
        public int EditUnSureMakejst(DbFactory db, string id)
        {
            // Only jst_updatedate changes; jst_id, bill and jst_type stay as they are.
            string strSQL = @"UPDATE dbo.u_make SET jst_updatedate=GETDATE() WHERE id=@id";
            return db.Execute(strSQL, new { id = id });
        }
        #endregion

        #region 判断聚水潭仓库对应的聚水潭cang_id是否为WMS仓库

        /// <summary>
        /// Returns true only when a b_depot row with this id has wms_depot_set = 1. A NULL flag
        /// counts as 0, and an unknown id gives false.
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
