/*
 * Reads confirmed transfer plans (u_moveplan) whose source and target depots are both WMS depots.
 * It returns the header and its lines and marks the plan as synced to JST. Each end of the
 * transfer carries its own depot and merchant columns, so the caller can address both JST
 * warehouses.
 */
using System.Linq;
using Cloud.Public;
using CALDEREN.JSTInterface.SqlServer;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 调拨计划单
    /// </summary>
    public class DAMoveplan_JST
    {
        #region 获取调拨出库单

        /// <summary>
        /// 获取调拨出库单-调拨入库聚水潭仓库
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject GetMoveplan(DbFactory db, object data)
        {
            // d_type 0 maps to '同区调拨' and 1 to '跨区调拨'; any other value yields NULL. Columns
            // prefixed set come from the outgoing depot (setdepot_id), the others from the
            // incoming depot. The plan must be confirmed (sure > 0), and both depots must be
            // flagged WMS, or no row is returned.
            string sql = @"
SELECT
     (CASE a.d_type WHEN 0 THEN '同区调拨' WHEN 1 THEN '跨区调拨' END) AS d_type_desc,
      a.id ,
      --a.set_date ,
     CONVERT(VARCHAR(23),a.set_date,120) AS set_date,        
      b.ec_depotid AS setec_depotid ,
      q.merchantid AS setmerchantid ,
      q.comment as settoken,      
      c.ec_depotid ,
      w.merchantid ,
	 (case isnull(a.comment,'无') when '' then '无' else isnull(a.comment,'无') end) as comment,
	  w.comment as token,
      a.code
FROM  dbo.u_moveplan a
      INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
      LEFT JOIN dbo.b_merchant q ON b.merchant_id = q.id
      INNER JOIN dbo.b_depot c ON a.depot_id = c.id
      LEFT JOIN dbo.b_merchant w ON c.merchant_id = w.id
WHERE a.sure > 0 
    --AND ISNULL(a.d_type,0)=0 --同区跨区
    and isnull(b.wms_depot_set,0)=1   --调出为聚水潭仓库
    and isnull(c.wms_depot_set,0)=1   --调入为聚水潭仓库
    AND a.id = @id;
";
            return db.QueryItem(sql, data);
        }
        #endregion

        #region 获取调拨出库单明细

        /// <summary>
        /// 获取调拨出库单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public DbArray GetMoveplanSub(DbFactory db, object p)
        {
            // Only quantity and clothing code are read; @id is matched against u_moveplansub.code.
            string sql = @"
SELECT a.nums,b.clothingid
FROM dbo.u_moveplansub a
INNER JOIN dbo.b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE a.code=@id
";

            return db.Query(sql, p);
        }
        #endregion

        #region 更新调拨出库单的聚水潭同步状态
        public int EditMoveplanjst(DbFactory db, string id)
        {
            // Unlike the other documents, no JST number is stored here. Only jst_type = 1 and the
            // two timestamps are set.
            string strSQL = @"UPDATE dbo.u_moveplan SET jst_crdate=GETDATE(),jst_updatedate=GETDATE(),jst_type=1 WHERE id=@id";
            return db.Execute(strSQL, new { id = id });
        }
        #endregion


        #region 判断聚水潭仓库对应的聚水潭cang_id是否为WMS仓库

        /// <summary>
        /// True only for a depot row whose wms_depot_set is 1; a NULL flag or unknown id gives
        /// false.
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
