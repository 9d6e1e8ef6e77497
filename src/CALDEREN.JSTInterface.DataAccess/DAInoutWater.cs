/*
 * Turns staged rows of dbo.LZJ_JST_InOutWater, with their lines in LZJ_JST_InOutWaterSub, into
 * local documents: in-depot, out-depot, sell, outindent, move and inventory-count bills. Each
 * document type follows the same chain: a Get…By… query builds the header, Add… inserts it,
 * Get…Style and Get…Sku group the staged lines by style and by clothing for the Add…Style and
 * Add…Sub inserts, Refresh…Price copies prices from the referenced source document, and
 * Get…Summany with Update…Summany write totals back onto the header. The price refresh and the
 * totals only act on lines already inserted, so they must run after the line inserts.
 * EditInOutWaterState marks the staged row so that Sel_JSTSource skips it once its issell is
 * non-zero. The class also approves (ChkSure) and posts (Sure) u_sell bills, fills a u_sell from a
 * plan-minus-shipped difference table, and builds inventory-count differences; its only shared
 * state is the static lock used by ChksureExecute.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// Holds no instance state, so ChkSure and Sure create a fresh instance freely; every method
    /// works only through the DbBase or DbFactory it is given.
    /// </summary>
    public class DAInoutWater
    {
        /// <summary>
        /// Static, so one lock object is shared by every instance in the process; ChksureExecute
        /// uses it to run the sell-status sync procedure one call at a time.
        /// </summary>
        static object ChksureExecuteobj = new object();

        //得到聚水潭的发货单来源记录
        public DataTable Sel_JSTSource(DbBase db)
        {
            // A NULL issell counts as 0, so staged rows never marked by EditInOutWaterState are
            // returned too; ordering by modified hands back the oldest changes first.
            var sql = @"
                            SELECT
                                        A.order_key ,
                                        A.io_id ,
                                        A.so_id ,
                                        A.type,
                                        A.modified
                            FROM     dbo.LZJ_JST_InOutWater A
                            WHERE    ISNULL(A.issell, 0) = 0
                            ORDER BY A.modified;
                                ";
            return db.QueryTable(sql);
        }

        //生成单据
        public DbObject GetIndepotByMake(DbBase db, string order_key, string io_id, int issell)
        {
            // Returns one header row for an in-depot bill whose source is a u_make document,
            // matched by the staged o_id against u_make.jst_id. bill joins o_id and io_id with a
            // space, each NULL replaced by 0: o_id 123 and io_id 456 give "123 456", and a NULL
            // o_id gives "0 456". The merchant, depot (wh_id must match ec_depotid and the depot
            // must belong to that merchant), supplier and user joins are inner, so a missing
            // mapping in any of them yields no row. cz_id and cz_code are NULL when no u_make
            // matches.
            return
                 db.Single(@"
SELECT
     convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     --M.merchant_id ,--制单的结算方
     d.id AS merchant_id,
     A.type AS selltype ,
     --M.depot_id ,--制单的仓库
     c.id as depot_id,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     --M.supplier_id ,--制单的供应商
     s.id as supplier_id,
     --M.comment,--制单的备注
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 M.id AS cz_id,
	 M.code AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.wms_co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     INNER JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     INNER JOIN plat_user U ON A.zhx_user = U.[userid]
     LEFT JOIN dbo.u_make M ON A.o_id = M.jst_id
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //生成单据(制单号用O_ID生成)
        public DbObject GetIndepotByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // Same header as GetIndepotByMake without the u_make lookup, so cz_id and cz_code are
            // always NULL and Refresh…Price has no source document to copy prices from.
            return
                  db.Single(@"
SELECT
     convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     d.id AS merchant_id,
     A.type AS selltype ,
     c.id AS depot_id,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     s.id as supplier_id,
     a.remark AS comment,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 NULL AS cz_id,
	 NULL AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.wms_co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     INNER JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     INNER JOIN plat_user U ON A.zhx_user = U.[userid]
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //增加单据
        public void AddIndepot(DbBase db, object data)
        {
            // The target table is fixed; the columns written come from the members of data.
            db.Insert("u_indepot", data);
        }

        //生成单据款式
        public DbArray GetIndepotStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Produces one row per style for the staged order. Lines are joined on order_key only,
            // while io_id filters the header row. Lines whose sku_id has no b_clothing row, or
            // whose clothing has no b_style row, are dropped. nums sums qty; the cost and price
            // columns are read from b_style with NULL as 0, and MAX just picks the single style
            // value inside each group. discount is fixed at 1 and s_price equals x_price until a
            // price refresh overwrites them. The result carries no id or code columns.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Post_feeCheck is bound as a parameter, but only the commented-out SQL lines mention
            // it.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddIndepotStyle(DbBase db, object data)
        {
            // Style rows go to u_indepotstyle; their id and code come from data.
            db.Insert("u_indepotstyle", data);
        }


        /// <summary>
        /// Produces one row per clothing (b_clothing.id) instead of per style. For example, two
        /// staged lines of the same SKU with qty 2 and 3 collapse into one row with nums 5.
        /// style_id is taken with MAX because each clothing belongs to one style. Rows are sorted
        /// by styleid and then sku_id, so the lines of one style come out together.
        /// </summary>
        public DbArray GetIndepotSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key 
   AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";

            // Binds the same three parameters as GetIndepotStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddIndepotSub(DbBase db, object data)
        {
            // Line rows go to u_indepotsub; they are the rows that the totals and zero-quantity
            // cleanup later read through code.
            db.Insert("u_indepotsub", data);
        }

        //刷新单据价格
        public void RefreshIndepotPrice(DbBase db, object data)
        {
            // data must provide @cz_id, the referenced u_make id, and @id, this bill's id. For
            // each style and each clothing on the bill, the four prices are overwritten with the
            // highest values found on the referenced u_makestyle and u_makesub rows. Lines with no
            // match keep the b_style prices they were inserted with. The discount updates run
            // last, so they use the refreshed prices: s_price 80 with x_price 100 gives 0.8, and
            // when x_price is 0 or NULL the divisor becomes 1, so discount equals s_price. The
            // discount step covers every row of the bill, matched or not.
            string sql = @"
WITH stys AS 
(
	SELECT
		  style_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_makestyle
	WHERE code = @cz_id
	GROUP BY style_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_indepotstyle s INNER JOIN stys b ON s.style_id=b.style_id
WHERE s.code=@id;

WITH skus AS 
(
	SELECT
		  clothing_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  u_makesub
	WHERE code = @cz_id
	GROUP BY clothing_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM u_indepotsub s INNER JOIN skus b ON s.clothing_id=b.clothing_id
WHERE s.code=@id;

UPDATE u_indepotstyle SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
UPDATE u_indepotsub SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
";
            // All four statements go in one Execute call in the order written.
            db.Execute(sql, data);
        }

        //求和
        public DbObject GetIndepotSummany(DbBase db, string code)
        {
            // Returns five totals over the bill's lines. Lines (nums 3, s_price 10) and (nums 2,
            // s_price 5) give znums 5 and spsums 40. With no lines, the aggregate still returns
            // one row, but every total is NULL.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_indepotsub
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateIndepotSummany(DbBase db, object data, string id)
        {
            // Writes whatever columns data carries, normally the totals from GetIndepotSummany,
            // onto the u_indepot row with this id.
            db.Update("u_indepot", data, new { id = id });
        }

        //删除数量为0的明细
        public void DeleteInDepotSubByNumsInZero(DbFactory db, string id)
        {
            // Deletes lines with nums = 0 first, then removes any style row of the bill that no
            // remaining line points to through style_code. Because of this order, a style whose
            // only lines were zero is cleaned up in the same call.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_indepotsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_indepotstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_indepotsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id"
                      , new { id = id }
                );
        }

        //-----------------------出库单据
        //生成单据(引用计划)
        public DbObject GetOutdepotByPlan(DbBase db, string order_key, string io_id, int issell)
        {
            // Out-depot header whose source is a u_outdepotplan document, matched by the staged
            // so_id against the plan code. The same inner joins as the in-depot header apply.
            // salestype is '' rather than NULL when no plan matches; in that case cz_id and
            // cz_code are NULL.
            return
                 db.Single(@"
SELECT
     convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     --m.merchant_id ,--通知单的结算方
	 d.id AS merchant_id,
     A.type AS selltype ,
     --m.depot_id ,--通知单的店铺
	 c.id AS depot_id,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     --M.supplier_id ,--通知单的供应商
	 s.id as supplier_id,
     --M.comment,--通知单的备注
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 M.id AS cz_id,
	 M.code AS cz_code,
     ISNULL(M.salestype,'') AS salestype
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.wms_co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     INNER JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     INNER JOIN plat_user U ON A.zhx_user = U.[userid]
     LEFT JOIN dbo.u_outdepotplan M ON A.so_id = M.code
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //生成单据(诚运单号用O_ID生成)
        public DbObject GetOutdepotByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // Out-depot header with no source plan: cz_id and cz_code are NULL. Unlike
            // GetOutdepotByPlan, this row has no salestype column.
            return
                  db.Single(@"
SELECT
     convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     d.id AS merchant_id,
     A.type AS selltype ,
     c.id AS depot_id,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     s.id as supplier_id,
     a.remark AS comment,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 NULL AS cz_id,
	 NULL AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.wms_co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     INNER JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     INNER JOIN plat_user U ON A.zhx_user = U.[userid]
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //增加单据
        public void AddOutdepot(DbBase db, object data)
        {
            // Inserts the out-depot header into u_Outdepot.
            db.Insert("u_Outdepot", data);
        }

        //生成单据款式
        public DbArray GetOutdepotStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Same per-style grouping as GetIndepotStyle: qty summed, b_style prices, discount 1,
            // s_price equal to x_price.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Binds order_key, io_id and Post_feeCheck.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddOutdepotStyle(DbBase db, object data)
        {
            // Inserts an out-depot style row.
            db.Insert("u_Outdepotstyle", data);
        }

        //生成单据款式Sku
        public DbArray GetOutdepotSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Same per-clothing grouping as GetIndepotSku.
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key 
AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";

            // Binds the same parameters as GetOutdepotStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddOutdepotSub(DbBase db, object data)
        {
            // Inserts an out-depot line row.
            db.Insert("u_Outdepotsub", data);
        }

        //刷新单据价格
        public void RefreshOutdepotPrice(DbBase db, object data)
        {
            // Same three-step refresh as RefreshIndepotPrice, with prices taken from
            // u_outdepotplanstyle and u_outdepotplansub for @cz_id, then discount = s_price /
            // x_price, using 1 when x_price is 0 or NULL.
            string sql = @"
WITH stys AS 
(
	SELECT
		  style_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_outdepotplanstyle
	WHERE code = @cz_id
	GROUP BY style_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_outdepotstyle s INNER JOIN stys b ON s.style_id=b.style_id
WHERE s.code=@id;

WITH skus AS 
(
	SELECT
		  clothing_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  u_outdepotplansub
	WHERE code = @cz_id
	GROUP BY clothing_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_outdepotsub s INNER JOIN skus b ON s.clothing_id=b.clothing_id
WHERE s.code=@id;

UPDATE u_outdepotstyle SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
UPDATE u_outdepotsub SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
";
            // data must carry both @cz_id and @id.
            db.Execute(sql, data);
        }

        //求和
        public DbObject GetOutdepotSummany(DbBase db, string code)
        {
            // Totals over u_Outdepotsub; all of them are NULL when the bill has no lines.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_Outdepotsub
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateOutdepotSummany(DbBase db, object data, string id)
        {
            // Writes data onto the u_Outdepot row with this id.
            db.Update("u_Outdepot", data, new { id = id });
        }

        //删除数量为0的明细
        public void DeleteOutDepotSubByNumsInZero(DbFactory db, string id)
        {
            // Removes zero-quantity lines first, then styles left without lines, the same way as
            // DeleteInDepotSubByNumsInZero.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_Outdepotsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_outdepotstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_outdepotsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id"
                      , new { id = id }
                );
        }

        //-----------------------销售单据
        //生成单据
        public DbObject GetSell(DbBase db, string order_key, string io_id, int issell)
        {
            // Reads header data from an existing u_sell row matched by the staged so_id against
            // its code, not from a new header. The row is returned only while that sell's states
            // is NULL or 0. The merchant is matched on co_id rather than wms_co_id, and the user
            // join is left, so cr_user and cr_name are NULL when the user is unknown. bill is just
            // io_id, with NULL shown as 0. The id and code returned identify the sell whose lines
            // are rebuilt.
            return
                  db.Single(@"
SELECT
	 M.id,
	 m.code,
     convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     A.type AS selltype ,
	 m.setmerchant_id,
	 m.setdepot_id,
     m.merchant_id ,
     m.depot_id ,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 M.cz_id,
	 M.cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
     INNER JOIN dbo.u_sell M ON A.so_id = M.code
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(M.states,0)=0 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        /// <summary>
        /// Clears all style and line rows of the given sell, so the Get/Add style and line steps
        /// can rebuild them under the same id.
        /// </summary>
        public void DeleteSellStySub(DbFactory db, string id)
        {
            string sql = @"
begin
  delete from u_sellstyle where code=@id;
  delete from u_sellsub where code=@id;
end
";
            // Both deletes use the same @id.
            db.Execute(sql, new { id = id });
        }


        //生成单据款式
        public DbArray GetSellStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-style grouping of the staged lines for a sell bill, identical to
            // GetIndepotStyle.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
    AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Binds order_key, io_id and Post_feeCheck.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddSellStyle(DbBase db, object data)
        {
            // Inserts a sell style row.
            db.Insert("u_Sellstyle", data);
        }

        //生成单据款式Sku
        public DbArray GetSellSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-clothing grouping for a sell bill, identical to GetIndepotSku.
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";
            // Binds the same parameters as GetSellStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddSellSub(DbBase db, object data)
        {
            // Inserts a sell line row.
            db.Insert("u_Sellsub", data);
        }

        //刷新单据价格
        public void RefreshSellPrice(DbBase db, object data)
        {
            // Same refresh as RefreshIndepotPrice, with prices taken from u_quotastyle and
            // u_quotasub rows whose code is @cz_id (the sell's cz_id), then the discount
            // recalculated with a divisor of 1 when x_price is 0 or NULL.
            string sql = @"
WITH stys AS 
(
	SELECT
		  style_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_quotastyle
	WHERE code = @cz_id
	GROUP BY style_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_sellstyle s INNER JOIN stys b ON s.style_id=b.style_id
WHERE s.code=@id;

WITH skus AS 
(
	SELECT
		  clothing_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_quotasub
	WHERE code = @cz_id
	GROUP BY clothing_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM u_sellsub s INNER JOIN skus b ON s.clothing_id=b.clothing_id
WHERE s.code=@id;

UPDATE u_sellstyle SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
UPDATE u_sellsub SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
";
            // data must carry @cz_id and @id.
            db.Execute(sql, data);
        }

        //求和
        public DbObject GetSellSummany(DbBase db, string code)
        {
            // Totals over u_Sellsub for the given code; all of them are NULL when there are no
            // lines.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_Sellsub
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateSellSummany(DbBase db, object data, string id)
        {
            // Writes data onto the u_Sell row with this id.
            db.Update("u_Sell", data, new { id = id });
        }

        //删除数量为0的明细
        public void DeleteSellSubByNumsInZero(DbFactory db, string id)
        {
            // Removes zero-quantity sell lines, then sell styles left without any line. ChkSure
            // calls this right before marking the bill approved.
            db.Execute(@"--删除数量为0的明细
DELETE a FROM u_Sellsub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_Sellstyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_Sellsub t1 WHERE t1.code=@id AND t1.style_code=a.id)
AND a.code = @id"
                      , new { id = id }
                );
        }


        //审核
        public void ChkSure(DbFactory db, string id, DateTime date, string UserId, string UserName, string comment, bool selljh = true)
        {
            // Checks run in this order and the first failure throws ResultException: the bill
            // exists, is not already approved (chk_sure > 0), is not already posted (sure > 0),
            // and has at least one line. No approved stock count may exist at the sending depot on
            // or after the date, and the date must be after the depot lock. When selljh is true,
            // the bill must not already be merged into a picking bill.
            DAInoutWater dao = new DAInoutWater();
            // getItem reads every column of the u_sell row; the master snapshot taken here is also
            // what gets logged at the end.
            DbObject master = dao.getItem(db, id);
            if (master.IsEmpty()) { throw new ResultException("单据不存在，不允许此操作！"); }
            if (master.GetInt32("chk_sure") > 0) { throw new ResultException("单据已审核，不允许此操作！"); }
            if (master.GetInt32("sure") > 0) { throw new ResultException("单据已登帐，不允许此操作！"); }
            if (dao.getSubCount(db, id) == 0) { throw new ResultException("没有单据明细，不允许此操作！"); }
            // checkInventory returns true when an approved count at setdepot_id falls on the
            // approval date or later.
            if (dao.checkInventory(db, master.GetString("setdepot_id"), date)) { throw new ResultException("审核日期之后发货地有盘点单审核，不允许此操作！"); }
            // GetdepotLockdate returns the lock date plus one day. If the depot is locked through
            // day D, the call returns D+1, so approving on D throws and approving on D+1 passes.
            if (dao.GetdepotLockdate(db, master.GetString("setdepot_id")) > date.Date) { throw new ResultException("发货地已锁帐，不允许此操作！"); }
            if (selljh) { if (dao.checkSelljh(db, id)) { throw new ResultException("单据已合并生成捡货单，不允许审核！"); } }
            // Zero-quantity lines are dropped before approval, so the approved bill keeps only
            // lines with stock movement.
            dao.DeleteSellSubByNumsInZero(db, id);
            // states 1 together with chk_sure 1 marks the bill as approved; later, GetSell only
            // matches sells whose states is 0 or NULL.
            var update = new { states = 1, chk_sure = 1, chk_date = date, chk_user = UserId, chk_name = UserName, chk_comment = comment };
            dao.chkSureTable(db, "u_sell", update, id);
            // Every u_sellpick row whose code is this sell id is moved to states 3.
            dao.editPick(db, new { states = 3 }, new { code = id });
            // The log gets the snapshot read before the update, so it records the bill as it was
            // before approval.
            Cloud.Public.Entity.LogHelper2.Add(UserName, 1021003, EnumLogType2.ChkSure, id, master.GetString("code"), date,
                JsonHelper.ModelToJson(master), "");
        }

        //登账
        public void Sure(DbFactory db, string id, DateTime date, string UserId, string UserName, string comment, bool retback)
        {
            // Posting requires an approved, not yet posted bill, and a posting date no earlier
            // than the approval date. Dates are compared by day, so posting on the approval day is
            // allowed. It then repeats the count and lock checks against the sending depot.
            DAInoutWater dao = new DAInoutWater();
            DbObject master = dao.getItem(db, id);
            if (master.IsEmpty()) { throw new ResultException("单据不存在，不允许此操作！"); }
            if (master.GetInt32("chk_sure") == 0) { throw new ResultException("单据没有审核，不允许此操作！"); }
            if (master.GetInt32("sure") > 0) { throw new ResultException("单据已登帐，不允许此操作！"); }
            if (master.GetDateTime("chk_date").Date > date.Date) { throw new ResultException("登帐日期不能小于审核日期，不允许此操作！"); }
            // Only bills with a cz_id run the check against the referenced u_quota. CheckQuotaOv
            // returns true when that quota has ov_sure = 1, and the bill is then refused.
            if (master.GetString("cz_id") != "")
            {
                if (dao.CheckQuotaOv(db, master.GetString("cz_id"))) { throw new ResultException("参照的配货单已结案，不允许反登账！"); }
            }
            if (dao.checkInventory(db, master.GetString("setdepot_id"), date)) { throw new ResultException("登帐日期之后发货地有盘点单审核，不允许此操作！"); }
            if (dao.GetdepotLockdate(db, master.GetString("setdepot_id")) > date.Date) { throw new ResultException("发货地已锁帐，不允许此操作！"); }
            // states 2 with sure 1 marks the bill as posted; the same state value is then passed
            // to the sync procedure.
            var update = new { states = 2, sure = 1, sure_date = date, sure_user = UserId, sure_name = UserName, sure_comment = comment };
            dao.chkSureTable(db, "u_sell", update, id);
            //同步wms的发货单状态
            ChksureExecute(db, "exec [dbo].[proc_sure_sync_sell] @bill_id,@states", new { bill_id = id, states = 2 });
            //捡货单状态更新为检货中
            dao.editPick(db, new { states = 4 }, new { code = id });
            //判断是否需要退仓并按季节控制调整款式退货日期
            if (retback)
            {
                // Read only when retback is true. An empty result, which includes a sell whose
                // depots fail the d_type filters, skips the return-date update.
                DbObject item = dao.GetDptAndMchInfo(db, id);
                // The return-date update runs only when the receiving merchant has by_back_control
                // = 1 and back_control_type equals the given text; the calculation name then picks
                // the branch in SetEndDateByCalcName.
                if (!item.IsEmpty() && item.GetInt32("by_back_control") == 1 && item.GetString("back_control_type").Equals("按季节控制可退金额"))
                {
                    // The posting date is passed as text and becomes the @date base for the
                    // per-bill calculation.
                    dao.SetEndDateByCalcName(db, id, date.ToString(), item.GetString("calc_name"));
                }
            }
            // Logs the pre-posting snapshot of the bill, the same way ChkSure does.
            Cloud.Public.Entity.LogHelper2.Add(UserName, 1021003, EnumLogType2.Sure, id, master.GetString("code"), date,
                JsonHelper.ModelToJson(master), "");
        }

        /// <summary>
        /// Runs one statement while holding the static lock, so concurrent Sure calls in this
        /// process never execute the sync procedure at the same time; it gives no ordering across
        /// separate processes.
        /// </summary>
        private void ChksureExecute(DbFactory db, string sql, object where)
        {
            lock (ChksureExecuteobj)
            {
                db.Execute(sql, where);
            }
        }

        /// <summary>
        /// 取得销售出库单信息
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject getItem(DbFactory db, string id)
        {
            // Returns the full u_sell row; callers test IsEmpty to detect a missing id.
            string sql = "select * from u_sell where id = @id";
            return db.QueryItem(sql, new { id = id });
        }

        /// <summary>
        /// 取得销售出库单子表明细行数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public int getSubCount(DbFactory db, string id)
        {
            // Counts the sell's lines. ChkSure refuses approval when the count is 0.
            return db.QueryItem("select count(*) as c_count from u_sellsub where code = @id", new { id = id }).GetInt32("c_count");
        }

        /// <summary>
        /// 检查指定仓库是否有盘点单审核
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool checkInventory(DbFactory db, string depot_id, DateTime date)
        {
            // Takes the latest set_date of approved counts (chk_sure > 0, d_type 0 or 1) at the
            // depot. MAX without GROUP BY always returns one row; when no count matches, it falls
            // back to 1900-01-01, which is earlier than any realistic date.
            DbObject item = db.QueryItem(@"select CAST(ISNULL(max(set_date),'1900-01-01') AS DATE) as date from 
view_u_inventory 
where chk_sure > 0 and depot_id = @depot_id and d_type in(0,1)
", new { depot_id = depot_id });
            if (item.IsEmpty()) { return false; }
            // Uses a day comparison: a count on day D blocks any date of D or earlier and allows
            // D+1.
            return item.GetDateTime("date").Date >= date.Date;
        }

        public DateTime GetdepotLockdate(DbFactory db, string depot_id)
        {
            // Adds one day to zmlockdate, or to 1900-01-01 when it is NULL, so callers can refuse
            // any date strictly before the returned day.
            DbObject obj = db.QueryItem(@"SELECT dateadd(dd,1,ISNULL(zmlockdate,'1900-01-01')) AS lockdate 
FROM dbo.b_depot
WHERE id = @depot_id", new { depot_id = depot_id });
            return obj.GetDateTime("lockdate").Date;
        }

        /// <summary>
        /// 检查销售出库单有被捡货单合并生成捡货单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool checkSelljh(DbFactory db, string id)
        {
            // True when any u_selljhcode row points to this sell through cz_id.
            string sql = @"select id from u_selljhcode a where a.cz_id = @id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// Updates every u_sellpick row matched by the where object; ChkSure and Sure match them by
        /// code.
        /// </summary>
        public void editPick(DbFactory db, object data, object where)
        {
            db.Update("u_sellpick", data, where);
        }

        /// <summary>
        /// Updates the named table by id; ChkSure and Sure use it for u_sell.
        /// </summary>
        public void chkSureTable(DbFactory db, string tablename, object data, string id)
        {
            db.Update(tablename, data, new { id = id });
        }

        public bool CheckQuotaOv(DbFactory db, string cz_id)
        {
            // True when the quota with this id has ov_sure = 1.
            return db.ExistsSql("SELECT a.* FROM dbo.u_quota a WHERE a.id=@cz_id AND a.ov_sure=1", new { cz_id = cz_id });
        }

        //获取店铺及结算方的配置信息
        public DbObject GetDptAndMchInfo(DbFactory db, string id)
        {
            // Joins the sell to its receiving depot and that depot's parent merchant, and returns
            // the merchant's return-control settings: NULL by_back_control becomes 0 and NULL
            // back_control_type becomes ''. calc_name comes from c_myn_oc_type by the sell's
            // selltype and is '' when none matches. A row is returned only when the sending
            // depot's d_type is below 79 and the receiving depot's d_type is above 79.
            string sql = @"
select a.code,b.merchant_id,b.merchantid,b.merchantname,b.depotid,b.depotname,
b.depot_id,b.d_type,b.merchant_id,a.selltype as fh_typename,a.salestype
,ISNULL(b.by_back_control,0) AS by_back_control
,ISNULL(b.back_control_type,'') AS back_control_type
,ISNULL(d.calc_name,'') AS calc_name
from u_sell a (NOLOCK)
INNER JOIN
(
    SELECT aa.id as depot_id,aa.d_type,bb.id as merchant_id,bb.by_back_control,bb.back_control_type,
    bb.merchantid,bb.s_name as merchantname,aa.depotid,aa.s_name as depotname
    FROM B_DEPOT aa INNER JOIN B_MERCHANT bb on aa.parentid=bb.id
)b on a.depot_id=b.depot_id
INNER JOIN b_depot c ON a.setdepot_id=c.id
LEFT JOIN c_myn_oc_type d ON a.selltype=d.fh_typename
where a.id=@id
AND c.d_type<79
AND b.d_type>79;
";
            // QueryItem yields an empty object when the filters leave no row, and Sure checks for
            // that.
            return db.QueryItem(sql, new { id = id });
        }
        
        //根据计算公式名称调整款式退货日期
        public void SetEndDateByCalcName(DbFactory db, string id, string date, string calc_name)
        {
            // The two recognised calculation names each build a #data table of per-style end
            // dates; any other name returns without touching the bill.
            string sql = "";
            if (calc_name.Equals("按款式退货日期计算"))
            {
                // Per-style mode: both end dates are copied from c_myn_oc_s_mchstyle, matched on
                // the sell's selltype and salestype, the receiving depot's parent merchant and the
                // style. Styles without a matching setting are not in #data.
                sql = @"
IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;

SELECT b.style_id,c.nums_enddate,c.sums_enddate
INTO #data
FROM u_sell a (NOLOCK) 
INNER JOIN u_sellstyle b (NOLOCK) ON a.id=b.code
INNER JOIN b_depot dpt (NOLOCK) ON a.depot_id=dpt.id
INNER JOIN c_myn_oc_s_mchstyle c ON (a.selltype=c.fh_typename AND a.salestype=c.salestype AND dpt.parentid=c.merchant_id AND b.style_id=c.style_id)
WHERE a.id=@id
";
            }
            else if (calc_name.Equals("按单据退货日期计算"))
            {
                // Per-bill mode: both end dates are @date plus DAYS from c_myn_oc_s_mch, matched
                // on selltype, salestype and merchant. With DAYS 30, both dates fall 30 days after
                // the posting date. #data is dropped first if it exists, so a second call on the
                // same connection does not fail on SELECT INTO.
                sql = @"
IF OBJECT_ID('tempdb..#data')<>0 DROP TABLE #data;

SELECT b.style_id, DATEADD(DAY,c.[DAYS],@date) AS nums_enddate,DATEADD(DAY,c.[DAYS],@date) AS sums_enddate
INTO #data
FROM u_sell a (NOLOCK) 
INNER JOIN u_sellstyle b (NOLOCK) ON a.id=b.code
INNER JOIN b_depot dpt (NOLOCK) ON a.depot_id=dpt.id
INNER JOIN c_myn_oc_s_mch c ON (a.selltype=c.fh_typename AND a.salestype=c.salestype AND dpt.parentid=c.merchant_id)
WHERE a.id=@id
";
            }
            else { return; }
            // Appended to whichever branch ran; it copies the end dates onto the sell's style
            // rows, and styles missing from #data keep their previous dates.
            sql += @"
UPDATE A
SET A.nums_enddate=b.nums_enddate,A.sums_enddate=b.sums_enddate
FROM u_sellstyle a INNER JOIN #data b ON a.style_id=b.style_id
WHERE a.code=@id
";
            // Both branches use the same parameters; only the per-bill branch references @date.
            db.Execute(sql, new { id = id, date = date });
        }

        //生成单据
        public DbObject GetOutindent(DbBase db, string order_key, string io_id, int issell)
        {
            // Same as GetSell, but matches an existing u_Outindent row by so_id and returns it
            // only while its states is 0 or NULL.
            return db.Single(@"
SELECT
	 M.id,
	 m.code,
     convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     A.type AS selltype ,
	 m.setmerchant_id,
	 m.setdepot_id,
     m.merchant_id ,
     m.depot_id ,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 M.cz_id,
	 M.cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
     INNER JOIN dbo.u_Outindent M ON A.so_id = M.code
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id
AND ISNULL(M.states,0)=0 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });


        }

        /// <summary>
        /// Clears the outindent's style and line rows so they can be rebuilt from the staged lines.
        /// </summary>
        public void DeleteOutindentStySub(DbFactory db, string id)
        {
            string sql = @"
begin
  delete from u_Outindentstyle where code=@id;
  delete from u_Outindentsub where code=@id;
end
";
            // One batch deletes both tables for @id.
            db.Execute(sql, new { id = id });
        }


        //生成单据款式
        public DbArray GetOutindentStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-style grouping of the staged lines for an outindent, identical to
            // GetIndepotStyle.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
    AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Binds order_key, io_id and Post_feeCheck.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddOutindentStyle(DbBase db, object data)
        {
            // Inserts an outindent style row.
            db.Insert("u_Outindentstyle", data);
        }

        //生成单据款式Sku
        public DbArray GetOutindentSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-clothing grouping for an outindent, identical to GetIndepotSku.
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";
            // Binds the same parameters as GetOutindentStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddOutindentSub(DbBase db, object data)
        {
            // Inserts an outindent line row.
            db.Insert("u_Outindentsub", data);
        }

        //刷新单据价格
        public void RefreshOutindentPrice(DbBase db, object data)
        {
            // Same refresh as RefreshIndepotPrice, with prices read from u_outindentsetstyle and
            // u_outindentsetsub for @cz_id and the discount recalculated afterwards.
            string sql = @"
WITH stys AS 
(
	SELECT
		  style_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_outindentsetstyle
	WHERE code = @cz_id
	GROUP BY style_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_outindentstyle s INNER JOIN stys b ON s.style_id=b.style_id
WHERE s.code=@id;

WITH skus AS 
(
	SELECT
		  clothing_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_outindentsetsub
	WHERE code = @cz_id
	GROUP BY clothing_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM dbo.u_outindentsub s INNER JOIN skus b ON s.clothing_id=b.clothing_id
WHERE s.code=@id;

UPDATE u_outindentstyle SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
UPDATE u_outindentsub SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
";
            // data must carry @cz_id and @id.
            db.Execute(sql, data);
        }

        //求和
        public DbObject GetOutindentSummany(DbBase db, string code)
        {
            // Totals over u_Outindentsub; all of them are NULL when there are no lines.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_Outindentsub
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateOutindentSummany(DbBase db, object data, string id)
        {
            // Writes data onto the u_Outindent row with this id.
            db.Update("u_Outindent", data, new { id = id });
        }

        /// <summary>
        /// 判断聚水潭出库单是否存在微店要货计划转出库的记录
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool existsOutindetnsetcy(DbBase db, string id)
        {
            // True when any u_sell already carries this id in cybill_id. The explicit NOT NULL
            // test adds nothing beyond the equality, which already fails on NULL.
            string sql = @"select 1 from u_sell where cybill_id is not null and cybill_id=@id";
            return db.ExistsSql(sql, new { id = id });
        }

        /// <summary>
        /// 把已退数和需退数插入到临时表中
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tsid"></param>
        /// <param name="tfid"></param>
        /// <returns></returns>
        public string InsertcyTemptable(DbBase db, string tsid, string tfid)
        {
            // Builds a difference table per clothing: quantities from u_outindentsetsub for tfid
            // minus quantities from u_outindentsub for tsid. Planned 10 and shipped 7 gives cynums
            // 3, planned 5 and shipped 5 is dropped by the HAVING clause, and shipped 2 with
            // nothing planned gives -2. The subtracted side contributes 0 for every price, so MAX
            // returns the plan's prices whenever they are not negative.
            SqlBuilderEntity sbe = new SqlBuilderEntity(db);
            sbe.Sql.AppendLine(@"WITH sub AS
(
	SELECT clothing_id,nums,j_cost,j_price,x_price,s_price,discount FROM dbo.u_outindentsetsub WHERE code=@tfid
	UNION ALL
	SELECT clothing_id,-1*nums,0,0,0,0,0 FROM dbo.u_outindentsub WHERE code=@tsid
	) 
SELECT clothing_id,SUM(nums) AS cynums,
	MAX(sub.j_cost) AS j_cost,
	MAX(sub.j_price) AS j_price,
	MAX(sub.x_price) AS x_price,
	MAX(sub.s_price) AS s_price,
	MAX(sub.discount) AS discount
INTO @@temptable
FROM sub
GROUP BY sub.clothing_id
HAVING SUM(nums)<>0;");

            // The result is written to the table named by the @@temptable token; the name of that
            // table is then returned as sbe.TableName.
            sbe.Execute(new { tfid = tfid, tsid = tsid });
            return sbe.TableName;
        }

        public bool existsCy(DbBase db, string table)
        {
            // The table name is concatenated into the SQL; the query is true as soon as the table
            // has a row.
            string sql = "select top 1 1 from " + table;
            return db.ExistsSql(sql, null);
        }

        public void insertOutsetStyle(DbBase db, string table, string id)
        {
            // Inserts one u_sellstyle row per style from the difference table, summing cynums and
            // taking the highest prices, with a new id and boxid 'L00001'. The table name is
            // inserted through string.Format. This must run before insertOutsetSub, which looks
            // these style rows up.
            string sql = string.Format(@"INSERT INTO u_sellstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code,'L00001',b.style_id,SUM(a.cynums),MAX(a.j_cost),
	MAX(a.j_price),MAX(a.x_price),MAX(a.discount),MAX(a.s_price)
FROM {0} a,dbo.b_clothing b
WHERE a.clothing_id=b.id
GROUP BY b.style_id;", table);
            // @code is the sell id, so the new style rows belong to that sell.
            db.Execute(sql, new { code = id });
        }

        public void insertOutsetSub(DbBase db, string table, string id)
        {
            // Inserts one u_sellsub row per difference row, taking style_code from the u_sellstyle
            // row of the same style under the same code. If the sell holds more than one style row
            // for a style, each of them produces its own line.
            string sql = string.Format(@"INSERT INTO u_sellsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@code AS code,c.id,a.clothing_id,a.cynums,
	a.j_cost,a.j_price,a.x_price,a.discount,a.s_price
FROM {0} a,dbo.b_clothing b,u_sellstyle c
WHERE a.clothing_id=b.id AND b.style_id=c.style_id
	AND c.code=@code", table);
            // Same @code binding as insertOutsetStyle.
            db.Execute(sql, new { code = id });
        }

        public void updateOutsetSummanry(DbBase db, string id)
        {
            // Reads the first row of GetSummany2. When the sell has no lines, the sums are NULL
            // and DBNull values are written to the header.
            DataTable dt = GetSummany2(db, id);
            var obj = new
            {
                znums = dt.Rows[0]["znums"],
                spsums = dt.Rows[0]["spsums"],
                jcsums = dt.Rows[0]["jcsums"],
                xpsums = dt.Rows[0]["xpsums"],
                jpsums = dt.Rows[0]["jpsums"]
            };
            // The five totals are written onto the u_sell row with this id.
            db.Update("u_sell", obj, new { id = id });
        }

        public DataTable GetSummany2(DbBase db, string code)
        {
            // The same totals as GetSellSummany, but returned as a DataTable.
            return db.QueryTable(@"select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,
sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_sellsub where code=@code", new { code = code });
        }

        #region 微店调拨方案
        //生成单据(引用计划)
        public DbObject GetMoveMSellByMovePlan(DbBase db, string order_key, string io_id, int issell)
        {
            // Move-bill header whose source is a u_moveplan document, matched by the staged so_id;
            // merchants, depots and d_type all come from the plan. d_type_desc is a text for 0 or
            // 1 and NULL for any other value, since the CASE has no ELSE.
            return
                 db.Single(@"
SELECT
     convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     M.setmerchant_id,
     m.merchant_id ,
     A.type AS selltype ,
	 m.d_type,
	 (CASE m.d_type WHEN 0 THEN '同区调拨' WHEN 1 THEN '跨区调拨' END) AS d_type_desc,
     m.setdepot_id,
     m.depot_id ,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     --S.id AS supplier_id ,
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 M.id AS cz_id,
	 M.code AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     --LEFT JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
     INNER JOIN dbo.u_moveplan M ON A.so_id = M.code
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //生成单据(诚运单号用O_ID生成)
        public DbObject GetMoveMSellByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // Move-bill header built only from the staged row. The sending side is co_id with
            // wh_id, and the receiving side is wms_co_id with link_wh_id. d_type is 0 when both
            // sides resolve to the same merchant and 1 otherwise. The merchant joins are left
            // joins, but each depot join requires the merchant id, so an unknown merchant still
            // removes the row.
            return
                  db.Single(@"
SELECT
     convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     M1.id AS setmerchant_id,
	 --M1.merchantid,
     M2.id AS merchant_id ,
	 --M2.merchantid,
     A.type AS selltype ,
	  (CASE WHEN M1.id=M2.id  THEN 0 ELSE 1 END) AS d_type,
	 (CASE WHEN M1.id=M2.id  THEN '同区调拨' ELSE '跨区调拨' END) AS d_type_desc,
     D1.id AS setdepot_id,
	 --D1.depotid,
	 --D1.ec_depotid,
     D2.id AS depot_id ,
	 --D2.depotid,
	 --D2.ec_depotid,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     --S.id AS supplier_id ,
     A.remark AS comment ,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 NULL AS cz_id,
	 NULL AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     LEFT JOIN [dbo].b_merchant M1 ON A.co_id = M1.merchantid
	 LEFT JOIN [dbo].b_merchant M2 ON A.wms_co_id = M2.merchantid
     INNER JOIN [dbo].[b_depot] D1 ON A.wh_id = D1.ec_depotid AND M1.id = D1.merchant_id
     INNER JOIN [dbo].[b_depot] D2 ON A.link_wh_id = D2.ec_depotid AND M2.id = D2.merchant_id
     --LEFT JOIN dbo.b_supplier S ON A.supplier_id = S.jst_id
     LEFT JOIN plat_user U ON A.zhx_user = U.[userid]
	 --LEFT JOIN dbo.u_moveplan M ON A.so_id = M.code
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        /// <summary>
        /// Looks up view_&lt;tablename&gt; for a row that references cz_id and whose sending and
        /// receiving depots both exist in view_b_depot. The table name is concatenated into the
        /// SQL.
        /// </summary>
        public DbObject getMoveOrMsell(DbBase db, string tablename, string cz_id)
        {
            var sql = @"
SELECT
      a.* 
FROM  view_" + tablename + @" a
      INNER JOIN dbo.view_b_depot B ON a.setdepot_id = B.id
      INNER JOIN dbo.view_b_depot c ON a.depot_id = c.id
WHERE a.cz_id=@cz_id ";
            // QueryItem returns the first matching row, or an empty object.
            return db.QueryItem(sql, new { cz_id = cz_id });
        }

        //增加单据
        public void AddMoveMSell(DbBase db, string tablename, object data)
        {
            // The caller picks the header table, so the same insert serves each move-bill type.
            db.Insert(tablename, data);
        }

        //生成单据款式
        public DbArray GetMoveMSellStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-style grouping of the staged lines for a move bill, identical to
            // GetIndepotStyle.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
    AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Binds order_key, io_id and Post_feeCheck.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddMoveMSellStyle(DbBase db, string tablename, object data)
        {
            // Inserts a style row into the table named by the caller.
            db.Insert(tablename, data);
        }

        //生成单据款式Sku
        public DbArray GetMoveMSellSku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Per-clothing grouping for a move bill, identical to GetIndepotSku.
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";

            // Binds the same parameters as GetMoveMSellStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddMoveMSellSub(DbBase db, string tablename, object data)
        {
            // Inserts a line row into the table named by the caller.
            db.Insert(tablename, data);
        }

        //刷新单据价格
        public void RefreshMoveMSellPrice(DbBase db, string tablenameSty, string tablenameSub, object data)
        {
            // Prices always come from u_moveplanstyle and u_moveplansub for @cz_id; the tables
            // being updated are concatenated from tablenameSty and tablenameSub. After the price
            // copy, the discount is recalculated on both tables, with a divisor of 1 when x_price
            // is 0 or NULL.
            string sql = @"
WITH stys AS 
(
	SELECT
		  style_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_moveplanstyle
	WHERE code = @cz_id
	GROUP BY style_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM " + tablenameSty + @" s INNER JOIN stys b ON s.style_id=b.style_id
WHERE s.code=@id;

WITH skus AS 
(
	SELECT
		  clothing_id ,
		  MAX(ISNULL(j_cost,0)) AS j_cost,
		  MAX(ISNULL(j_price,0)) AS j_price,
		  MAX(ISNULL(x_price,0)) AS x_price,
		  MAX(ISNULL(s_price,0)) AS s_price
	FROM  dbo.u_moveplansub
	WHERE code = @cz_id
	GROUP BY clothing_id
)
UPDATE s
SET j_cost=b.j_cost,j_price=b.j_price,x_price=b.x_price,s_price=b.s_price
FROM " + tablenameSub + @" s INNER JOIN skus b ON s.clothing_id=b.clothing_id
WHERE s.code=@id;

UPDATE " + tablenameSty + @" SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
UPDATE " + tablenameSub + @" SET discount=s_price/(CASE WHEN ISNULL(x_price,0)=0 THEN 1 ELSE x_price end) WHERE code=@id;
";
            // data must carry @cz_id and @id.
            db.Execute(sql, data);
        }

        //求和
        public DbObject GetMoveMSellSummany(DbBase db, string tablenameSub, string code)
        {
            // Totals over the caller-named line table; all of them are NULL when there are no
            // lines.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    " + tablenameSub + @"
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateMoveMSellSummany(DbBase db, string tablename, object data, string id)
        {
            // Writes data onto the caller-named header table, matched by id.
            db.Update(tablename, data, new { id = id });
        }
        #endregion

        #region 微店库存盘点单
        //生成单据
        public DbObject GetInventoryByNone(DbBase db, string order_key, string io_id, int issell)
        {
            // Stock-count header from the staged row alone: no source document, a fixed salestype
            // text, and inner joins on merchant, depot and user.
            return
                  db.Single(@"
SELECT
     convert(varchar(50),isnull(A.io_id,0)) AS bill ,
     d.id AS merchant_id,
     A.type AS selltype ,
     '聚水潭调整' AS salestype,
     c.id AS depot_id,
	 ISNULL(A.modified,GETDATE()) AS set_date ,
	 ISNULL(A.modified,GETDATE()) AS cr_date ,
     a.remark AS comment,
     U.userid AS [cr_user] ,
     U.username AS [cr_name],
	 NULL AS cz_id,
	 NULL AS cz_code
FROM dbo.LZJ_JST_InOutWater A
     INNER JOIN [dbo].b_merchant D ON A.wms_co_id = D.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND D.id = C.merchant_id
     INNER JOIN plat_user U ON A.zhx_user = U.[userid]
WHERE A.[order_key]=@order_key 
AND A.[io_id] = @io_id 
AND ISNULL(A.issell, 0) = @issell ",
              new
              {
                  order_key = order_key,
                  io_id = io_id,
                  issell = issell
              });
        }

        //增加单据
        public void AddInventory(DbBase db, object data)
        {
            // Inserts the count header into u_inventory.
            db.Insert("u_inventory", data);
        }

        //生成单据款式
        public DbArray GetInventoryStyle(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            // Same per-style grouping as GetIndepotStyle, except that nums sums r_qty instead of
            // qty.
            var sql = @"
SELECT
	--dbo.func_id() AS id,
	--@sellid AS code,--发货单主表单据编号
	'00001' AS boxid,
	D.style_id,--款式ID
	SUM(b.[r_qty]) AS nums,
					
	MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	MAX(ISNULL(E.[J_price],0)) AS j_price,
	MAX(ISNULL(E.[x_price],0)) AS x_price,
	--CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	--CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	1 AS discount,
	MAX(ISNULL(E.[x_price],0)) AS s_price,
	NULL AS comment
FROM
	[dbo].LZJ_JST_InOutWater A
	INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
	INNER JOIN [dbo].[B_clothing] D ON B.sku_id=d.clothingid
	INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
WHERE
	A.[order_key]=@order_key 
AND A.[io_id] = @io_id
GROUP BY D.style_id
ORDER BY D.style_id
                ";

            // Binds order_key, io_id and Post_feeCheck.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据款式
        public void AddInventoryStyle(DbBase db, object data)
        {
            // Inserts a count style row.
            db.Insert("u_inventorystyle", data);
        }


        /// <summary>
        /// Per-clothing grouping that sums r_qty, the same column used by GetInventoryStyle.
        /// </summary>
        public DbArray GetInventorySku(DbBase db, string order_key, string io_id, int Post_feeCheck)
        {
            var sql = @"
SELECT
    --dbo.func_id() AS id,
    --@sellid AS code,--发货单主表单据编号
    --MAX(F.[id]) AS style_code,--发货款式表单据编号
         D.[id] AS clothing_id ,
         MAX(D.style_id) AS style_id ,
         SUM(B.[r_qty]) AS nums ,
         MAX(ISNULL(E.[j_cost], 0)) AS j_cost ,
         MAX(ISNULL(E.[j_price], 0)) AS j_price ,
         MAX(ISNULL(E.[x_price], 0)) AS x_price ,
         --CAST(((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1))/MAX((CASE WHEN ISNULL(D.[x_price],1)=0 THEN 1 ELSE ISNULL(D.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
         --CAST((ISNULL(SUM(B.amount_after),0)+(CASE WHEN MAX(@Post_feeCheck)>0 THEN ISNULL(SUM(B.post_fee),0) ELSE 0 END))/ISNULL(SUM(b.[qty]),1) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
         1 AS discount ,
         MAX(ISNULL(E.[x_price], 0)) AS s_price ,
         NULL AS comment
FROM     [dbo].LZJ_JST_InOutWater A
         INNER JOIN [dbo].LZJ_JST_InOutWaterSub B ON A.[order_key] = B.[order_key]
         INNER JOIN [dbo].[b_clothing] D ON B.sku_id = D.clothingid
         INNER JOIN [dbo].[b_style] E ON D.[style_id] = E.[id]
WHERE
    A.[order_key]=@order_key 
   AND A.[io_id] = @io_id
GROUP BY D.[id]
ORDER BY MAX(D.styleid),MAX(B.sku_id);
                ";

            // Binds the same parameters as GetInventoryStyle.
            return db.Query(sql, new
            {
                order_key = order_key,
                io_id = io_id,
                Post_feeCheck = Post_feeCheck
            });
        }

        //增加单据明细
        public void AddInventorySub(DbBase db, object data)
        {
            // Inserts a count line row; UpdateInventoryCy later reads these nums as the counted
            // quantities.
            db.Insert("u_inventorysub", data);
        }

        //求和
        public DbObject GetInventoryummany(DbBase db, string code)
        {
            // Totals over u_inventorysub; all of them are NULL when the count has no lines.
            return
            db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_inventorysub
                                WHERE
                                    code = @code ", new { code = code });
        }

        //更新求和
        public void UpdateInventorySummany(DbBase db, object data, string id)
        {
            // Writes data onto the u_inventory row with this id.
            db.Update("u_inventory", data, new { id = id });
        }

        /// <summary>
        /// 盘点差异转出入库通知单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="main_id"></param>
        /// <param name="d_type"></param>
        public void UpdateInventoryCy(DbBase db, string main_id, int d_type)
        {
            // where becomes an extra join; where2 stays empty and fills the {0} slot after WHERE
            // b.id=@id.
            string where = "";
            string where2 = "";
            // With d_type 1, stock is read only for clothing whose style already appears on this
            // count; with any other value, every clothing with stock at the depot is included.
            if(d_type==1)
            {
                //根据本店库存查询库存
                where = @"
INNER JOIN(
	select t2.id as clothing_id from u_inventorystyle t1,b_clothing t2
	where t1.style_id=t2.style_id and t1.code=@id
) c on c.clothing_id=a.clothing_id
";
            }
            // Book stock per clothing is summed from b_stock_records_nums at the count's depot,
            // using records sure-dated on or before the count's set_date; only clothing with a
            // non-zero k_num is kept. stock_nums is always -k_num, so cynums = counted - k_num:
            // k_num 10 and a count of 7 give -3, and a counted item with no records gives its own
            // count. Both MERGE statements update existing rows or insert new ones. The final
            // UPDATE replaces the throwaway style_code of new lines with the real style row id, so
            // it must run after the style MERGE.
            string sql = string.Format(@"
--截止日期库存 筛选库存不为0的记录
IF OBJECT_ID('tempdb..#data_datestock')<>0 DROP TABLE #data_datestock;
SELECT a.clothing_id,sum(-1*a.io_type*a.nums) AS stock_nums,sum(a.io_type*a.nums) as k_num
into #data_datestock
FROM dbo.b_stock_records_nums a
INNER JOIN dbo.u_inventory b ON a.depot_id=b.depot_id
	AND CAST(a.sure_date AS date)  <= CAST(b.set_date AS DATE)    
{1}
WHERE b.id=@id {0}
group by a.clothing_id
having isnull(sum(a.io_type*a.nums),0)!=0

--生成盘点差异
IF OBJECT_ID('tempdb..#sub')<>0 DROP TABLE #sub;
SELECT tb.clothing_id,SUM(tb.stock_nums) AS cynums,sum(k_num) as k_num INTO #sub
FROM 
(
    SELECT a.clothing_id,a.stock_nums,a.k_num
	FROM #data_datestock a
    
	UNION ALL

	SELECT a.clothing_id,a.nums,0 as k_num
	FROM dbo.u_inventorysub a
	WHERE a.code=@id 
) tb 
GROUP BY tb.clothing_id;

--生成明细
MERGE dbo.u_inventorysub AS aa
USING
(
	SELECT a.clothing_id,a.cynums,a.k_num,b.x_price,b.j_cost,b.j_price
	FROM #sub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id
	) bb ON aa.code=@id 
		AND aa.clothing_id=bb.clothing_id
WHEN MATCHED
THEN UPDATE SET aa.dnums=bb.cynums,aa.j_cost=bb.j_cost,aa.x_price=bb.x_price,aa.j_price=bb.j_price,
    aa.k_num=bb.k_num
WHEN NOT MATCHED
THEN INSERT(id,code,style_code,clothing_id,nums,dnums,k_num,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,dbo.func_newid(),bb.clothing_id,
		0,bb.cynums,bb.k_num,bb.j_cost,bb.j_price,bb.x_price,1,bb.x_price);
		
--生成款式明细表
MERGE dbo.u_inventorystyle AS style
USING
(
	SELECT b.style_id,SUM(nums) AS nums,SUM(a.dnums) AS dnums,MAX(a.j_cost) AS j_cost,
		MAX(a.j_price) AS j_price,MAX(a.x_price) AS x_price,MAX(a.discount) AS discount,MAX(a.s_price) AS s_price	
	FROM dbo.u_inventorysub a,dbo.b_clothing b
	WHERE a.clothing_id=b.id  AND a.code=@id
	GROUP BY b.style_id
	) bb ON style.code=@id AND style.style_id=bb.style_id
WHEN MATCHED THEN
UPDATE SET style.nums=bb.nums,style.dnums=bb.dnums,
	style.j_cost=bb.j_cost,style.j_price=bb.j_price,
	style.discount=bb.discount,style.s_price=bb.s_price
WHEN NOT MATCHED
THEN INSERT(id,code,boxid,style_id,nums,dnums,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),@id,'AV0001',bb.style_id,bb.nums,bb.dnums,bb.j_cost,bb.j_price,
		bb.x_price,bb.discount,bb.s_price);	

--更新sub表的style_code
UPDATE aa
SET aa.style_code=cc.id
FROM dbo.u_inventorysub aa,dbo.b_clothing bb,dbo.u_inventorystyle cc
WHERE aa.clothing_id=bb.id AND aa.code=cc.code
	AND bb.style_id=cc.style_id
	AND aa.code=@id;"
                ,where2, where);
            // Both placeholders in the SQL use the same @id.
            db.Execute(sql, new { id = main_id });
        }

        /// <summary>
        /// 回写单据转差异调拨状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="main_id"></param>
        public void UpdateInventoryCyStates(DbBase db, string main_id)
        {
            // Sets cyref to 1 on the count header.
            db.Execute(@"UPDATE dbo.u_inventory SET cyref=1 WHERE id=@id", new { id = main_id });
        }

        /// <summary>
        /// 聚水潭进销存出入表审核事件
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public void chkSure(DbFactory db, string tablename, object data, string id)
        {
            // Generic update by id on the named table; this is separate from ChkSure, which
            // approves a sell with all its checks.
            db.Update(tablename, data, new {id=id });
        }

        /// <summary>
        ///  更新聚水潭传递的明细的处理状态
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        public void EditInOutWaterState(DbBase db, object data)
        {
            // data must carry ISSell, sellid, order_key and io_id; selldate is taken from the
            // server clock. Any non-zero ISSell removes the row from Sel_JSTSource.
            db.Execute(@"UPDATE [dbo].LZJ_JST_InOutWater SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and [io_id] = @io_id", data);
        }
        #endregion
    }
}
