/*
 * Reads outbound area documents (u_outindent) together with receiver details and lines, for
 * pushing to JST. It writes the JST number back after a push and checks the WMS flag of a depot.
 */
using System.Linq;
using Cloud.Public;
using CALDEREN.JSTInterface.SqlServer;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 同区调拨单
    /// </summary>
    public class DAOutindentset_JST
    {
        #region 获取出区单

        /// <summary>
        /// 获取出区单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject GetOutindent(DbFactory db, object data)
        {
            // The header is looked up by cz_id, not by id. Each receiver field takes the
            // u_logistics value first and falls back to the target depot (setdepot_id). The phone
            // chain is get_phone, get_mobile, st_phone, st_tel, then ''. get_depotid joins depotid
            // and s_name with a space and is NULL when either part is NULL. The three INNER JOINs
            // drop the document if the depot, its merchant or the target depot is missing.
            string sql = @"
SELECT
      a.id ,
      a.depot_id ,
      b.ec_depotid ,
      c.merchantid ,
      c.comment AS token ,
      (case isnull(a.comment,'无') when '' then '无' else isnull(a.comment,'无') end) as comment,
	  (f.depotid +' '+ f.s_name) AS get_depotid,
	  ISNULL(l.get_name,ISNULL(f.st_lx_name,'')) AS get_name,
      ISNULL(l.get_phone,ISNULL(l.get_mobile,ISNULL(f.st_phone,ISNULL(f.st_tel,'')))) AS get_phone,
	  ISNULL(l.get_province,ISNULL(f.st_province,'')) AS get_province,
	  ISNULL(l.get_address,ISNULL(f.st_add,'')) AS get_address,
      a.code
FROM  dbo.u_outindent a
      INNER JOIN dbo.b_depot b ON a.depot_id = b.id
      INNER JOIN dbo.b_merchant c ON b.merchant_id = c.id
      INNER JOIN dbo.b_depot f ON a.setdepot_id =f.id
      LEFT JOIN u_logistics l ON a.id=l.code  
WHERE a.cz_id=@id
";

            return db.QueryItem(sql, data);
        }
        #endregion

        #region 获取出区单明细
        /// <summary>
        /// 获取出区单明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetOutindentSub(DbFactory db, string id)
        {
            // Lines are matched on u_outindentsub.code = @id.
            string sql = @"
SELECT a.nums,b.clothingid
FROM dbo.u_outindentsub a
INNER JOIN dbo.b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE a.code=@id
";

            // Unlike the other detail readers, this method takes the id string and builds the
            // parameter object itself.
            return db.Query(sql, new { id = id });
        }
        #endregion


        #region 更新出区单的聚水潭单号
        /// <summary>
        /// 更新出区单的聚水潭jst_id
        /// </summary>
        public int EditOutindentsetjst(DbFactory db, string id, string jst_id)
        {
            // The JST number goes to jst_id and is appended after a space to bill. Calling this
            // twice appends it twice.
            string strSQL = @"UPDATE dbo.u_outindent SET jst_id=@jst_id,jst_crdate=GETDATE(),jst_updatedate=GETDATE(),jst_type=1,bill =ISNULL(bill,'')+' '+@jst_id WHERE id=@id";
            return db.Execute(strSQL, new { id = id, jst_id = jst_id });
        }
        #endregion

        #region 判断聚水潭仓库对应的聚水潭cang_id是否为WMS仓库

        /// <summary>
        /// True only when the depot's wms_depot_set equals 1; a NULL flag or an unknown id returns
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
