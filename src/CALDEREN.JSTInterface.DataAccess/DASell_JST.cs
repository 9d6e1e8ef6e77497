/*
 * Reads u_sell documents waiting for picking, together with their quantities, for pushing to JST.
 * It then records the returned JST id on the document and can check whether a depot has
 * wms_depot_set enabled.
 */
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    public class DASell_JST
    {
        /// <summary>
        /// 捡货生成发货时，提取发货单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbObject GetSell(DbFactory db, object data)
        {
            // Returns the document only while it still qualifies: bypick 1, states below 2,
            // byselljh 0, no started pick, a sending depot with wms_depot_set 1, and d_type not
            // negative. Receiver fields fall back from u_logistics to the receiving depot's own
            // fields and then to ''. comment becomes '无' only when it is ''; a null comment stays
            // null. token is the merchant's comment column.
            string sql = @"
SELECT
     a.id ,
     a.setdepot_id ,
     b.ec_depotid ,
     c.merchantid ,
     c.comment AS token ,
     CASE WHEN a.comment = '' THEN '无'
          ELSE a.comment
     END AS comment ,
	  (f.depotid +' '+ f.s_name) AS get_depotid,
	  ISNULL(l.get_name,ISNULL(f.st_lx_name,'')) AS get_name,
      ISNULL(l.get_phone,ISNULL(l.get_mobile,ISNULL(f.st_phone,ISNULL(f.st_tel,'')))) AS get_phone,
	  ISNULL(l.get_province,ISNULL(f.st_province,'')) AS get_province,
	  ISNULL(l.get_address,ISNULL(f.st_add,'')) AS get_address,
	  --ISNULL(l.exp_name,isnull(f.st_fax,'')) as exp_name,
	  --ISNULL(l.comment,isnull(f.st_number,'')) as exp_comment,
     a.code
FROM dbo.u_sell a
     INNER JOIN dbo.b_depot b ON a.setdepot_id = b.id
     INNER JOIN dbo.b_merchant c ON b.merchant_id = c.id
     INNER JOIN dbo.b_depot f ON a.depot_id =f.id
     LEFT JOIN u_sellpick e ON a.id = e.code
     LEFT JOIN u_logistics l ON A.id=L.code
WHERE a.id=@id
and ISNULL(bypick,0) = 1 AND a.states < 2  AND ISNULL(a.byselljh,0) = 0 AND ISNULL(e.states,0)=0 --待捡货
AND ISNULL(B.wms_depot_set,0)=1 
AND ISNULL(A.d_type,0) >=0   --退货收货差异产生的发货单屏蔽
";
            return db.QueryItem(sql, data);

        }

        public DbArray GetSellSub(DbFactory db, object p)
        {
            // Lists the quantity and clothing code for each line of the u_sell document, reading
            // b_clothing with NOLOCK.
            string sql = @"
SELECT a.nums,b.clothingid
FROM dbo.u_sellsub a
INNER JOIN dbo.b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE a.code=@id
";

            return db.Query(sql,p);
        }

        /// <summary>
        /// 推送发货单到JST成功后，把售销表设置为已设置状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id">ZHX单据编号</param>
        /// <param name="jst_id">JST单据编号</param>
        /// <returns></returns>
        public int EditSelljst(DbFactory db, string id, string jst_id)
        {
            // Appends a space and the JST id to bill on every call, so a repeated call appends the
            // id again. It also sets jst_type to 1 and stamps both JST timestamps.
            var sql = "UPDATE dbo.u_sell SET jst_id=@jst_id,jst_crdate=GETDATE(),jst_updatedate=GETDATE(),jst_type=1,bill =ISNULL(bill,'')+' '+@jst_id WHERE id=@id";
            return db.Execute(sql, new { id = id, jst_id = jst_id });
        }

        /// <summary>
        /// 验证当前配货
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public bool ChkWmsDpt(DbFactory db, string depot_id)
        {
            // True when the depot id exists with wms_depot_set 1; a null flag counts as not set.
            return db.ExistsSql("select 1 from [b_depot] where id=@depot_id and isnull(wms_depot_set,0)=1 ", new { depot_id = depot_id });
        }
    }



}
