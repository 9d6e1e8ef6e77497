/*
 * Builds sales documents in u_sell from pending BRILARO_JST_Sell records, with issell and sellid
 * as the state and link columns. Sel_JSTSellSource claims rows by setting issell to 10. The
 * header, style and SKU reads filter on order_key, io_id and @issell, and their results feed the
 * u_sell, u_sellstyle and u_sellsub inserts. Totals read from u_sellsub go back onto the header,
 * and Edit_JST_SellState stores the final issell and sellid.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    public class DASellAdd
    {
        // 将未生成发货单和生成中的提取出来
        public DataTable Sel_JSTSellSource(DbBase db)
        {
            // A row qualifies only when one of its SKU lines has qty above 0, not merely non-zero,
            // and only the shop has to match a b_depot row; the returned depotid is the shop's.
            // Rows stuck at issell 10 without a sellid are freed once DATEDIFF in hours from
            // selldate (or modified) exceeds 1. The staged rows are then locked at 10 with
            // selldate stamped.
            string sql = @"
IF OBJECT_ID('tempdb..#JST_Sell')<>0 drop table #JST_Sell;

--将超过1个小时[正在生成中]的单据状态恢复成未生成状态
UPDATE [dbo].[BRILARO_JST_Sell] SET issell=0 
WHERE ISNULL(issell, 0)=10 
AND ISNULL(sellid,'')=''
AND DATEDIFF(HOUR,ISNULL(selldate,CONVERT(DATETIME,modified)),GETDATE())>1 ;

SELECT 
	a.[order_key],
	ISNULL(A.io_id,0) AS io_id, 
    --convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS code ,
	B.depotid
into #JST_Sell
FROM
    [dbo].BRILARO_JST_Sell A
    INNER JOIN [dbo].[b_depot] B ON CONVERT(VARCHAR(100),A.shop_id)= B.[depotid]
    --INNER JOIN [dbo].[b_depot] C ON A.[shop_code]=C.[depotid]
    --INNER JOIN [dbo].[u_Sell] C ON A.[sellid]=C.code
WHERE
    ISNULL(a.issell,0)=0 
	and ISNULL(a.sellid,'')='' --未生成发货单
    AND EXISTS (SELECT TOP 1 1 FROM [dbo].[BRILARO_JST_SellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_id,'') !='' AND ISNULL(C.qty,0)>0 )
ORDER BY
    A.modified desc
                
--将单据状态锁定，避免生成重复
UPDATE BRILARO_JST_Sell SET issell=10,selldate=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #JST_Sell B WHERE B.[order_key]=BRILARO_JST_Sell.[order_key] AND B.io_id=ISNULL(BRILARO_JST_Sell.io_id,0));
SELECT * FROM #JST_Sell;
";

            return db.QueryTable(sql);
        }
        // 提取单据信息
        public DbObject Get_JST_Sell(DbBase db, object data)
        {
            // The sending depot (C) is the merchant's b_depot row whose ec_depotid is '1', found
            // through wms_co_id, and the receiving depot (D) is the shop; several such merchant
            // rows would yield several result rows. bill joins o_id and io_id with a space, for
            // example "9001 3". backdate is modified plus 30 days and, unlike set_date, has no
            // GETDATE fallback, so a null modified leaves it null. salestype falls back to '无'
            // when order_type is null.
            var cmdtxt = @"
                       SELECT
							--@sellid AS id,
							--0 AS states,
							--@newcode AS code,
							CONVERT(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0))  AS bill,
							--NULL AS cz_id,

							--NULL AS  [cz_code] ,
							--NULL AS [type_id] ,
							--C.D_TYPE AS [d_type] ,
                            0 AS d_type,
							C.merchant_id AS [setmerchant_id] ,
							C.ID AS [setdepot_id] ,
							
							D.ID AS   [depot_id] ,
							D.merchant_id AS [merchant_id] ,
							ISNULL(A.modified,GETDATE()) AS [set_date] ,
							ISNULL(A.modified,GETDATE()) AS [get_date] ,
							--0 AS [znums] ,
          
							--0 AS  [spsums] ,
							--0 AS  [xpsums] ,
							--0 AS  [jcsums] ,
							--0 AS  [jpsums] ,
							--GETDATE() AS [crdate] ,

							A.remark AS  [comment] ,--平台单号
							--0 AS [chk_sure] ,
							--NULL AS [chk_date] ,
							--NULL AS [chk_user] ,
							--NULL AS [chk_name] ,
							
							--NULL AS [chk_comment] ,
							--0 AS [sure] ,
							--NULL AS [sure_date] ,
							--NULL AS [sure_user] ,
							--NULL AS [sure_name] ,
							
							ISNULL(A.modified,GETDATE()) AS   [cr_date] ,
							U.userid AS [cr_user] ,
							U.username AS [cr_name] ,
							--NULL AS [sure_comment] ,
							--NULL AS [update_name] ,
							
							--NULL AS [update_date] ,
							--NULL AS [backrate] ,
							CONVERT(DATETIME,A.modified)+30 AS backdate,

                            '线上销售' AS selltype ,
                            ISNULL(a.order_type,'无') AS salestype 

							--0 AS [byref],
							
							--0 AS [refnums] ,
							--0 AS [refstates] ,
							--0 AS [reftype] ,
							--NULL AS [getcr_date] ,
							--NULL AS [getcr_name] ,

							--0 AS [getchk_sure] ,
							--NULL AS [getchk_date] ,
							--NULL AS [getchk_user] ,
							--NULL AS [getchk_name] ,
							--NULL AS [getchk_comment] ,
							
							--0 AS [get_sure] ,
							--NULL AS [getsure_date] ,
							--NULL AS [getsure_user] ,
							--NULL AS [getsure_name] ,
							--NULL AS [getsure_comment] ,
							
							--0 AS [getref] ,
							--0 AS [getstates] ,
							--NULL AS [comment1] ,
							--NULL AS [bypick] ,
							--NULL AS [pick_states] ,
							
							--NULL AS [pick_name] ,
							--NULL AS [pick_date] ,
							--NULL AS [pick_comment] ,
							--NULL AS [cybill_id] ,
							--NULL AS [cybill_code] ,

							--NULL AS [wms_states] ,
							--NULL AS  [salestype]
						FROM
							[dbo].BRILARO_JST_Sell A
							 INNER JOIN [dbo].b_merchant M ON A.wms_co_id = M.merchantid
							 INNER JOIN [dbo].[b_depot] C ON M.id = C.merchant_id AND C.ec_depotid='1'
							 INNER JOIN [dbo].[b_depot] D ON CONVERT(VARCHAR(100), A.shop_id) = D.[depotid]
							 INNER JOIN plat_user U ON A.zhx_user=U.[userid]
						 WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.issell, 0)=@issell   
                ";

            return db.Single(cmdtxt,data);
        }

        // 增加JST销售头
        public void Add_JST_Sell(DbBase db, object data)
        {
            db.Insert("u_sell",data);
        }

        // 查款式
        public DbArray Get_JST_SellStyle(DbBase db, object data)
        {
            // Builds per-style lines priced like the return style query. s_price is summed
            // sale_amount divided by summed qty, and discount is s_price divided by x_price, with
            // each divisor replaced by 1 when it is 0. For example, 500 over qty 4 gives s_price
            // 125, and an x_price of 250 gives a discount of 0.5.
            var cmdtxt = @"
					SELECT
	                    '00001' AS boxid,
	                    D.style_id,--款式ID
	                    SUM(b.[qty]) AS nums,
					
	                    MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                    MAX(ISNULL(E.[J_price],0)) AS j_price,
	                    MAX(ISNULL(E.[x_price],0)) AS x_price,
	                    CAST(((ISNULL(SUM(B.sale_amount),0))/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) END))/MAX((CASE WHEN ISNULL(E.[x_price],1)=0 THEN 1 ELSE ISNULL(E.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	                    CAST( ISNULL(SUM(B.sale_amount),0)/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) END) AS DECIMAL(18,6)) AS s_price,--按SKU汇总：总金额/总数量
	                    NULL AS comment
                    FROM  [dbo].BRILARO_JST_Sell A
                        INNER JOIN [dbo].BRILARO_JST_SellSub B ON A.order_key=B.order_key
	                    INNER JOIN [dbo].[B_clothing] D ON B.sku_id=D.clothingid
	                    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                    WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.issell, 0)=@issell
                    GROUP BY D.style_id
                    ORDER BY D.style_id
                ";

            return db.Query(cmdtxt,data);
        }

        // 增加单据款式表
        public void Add_JST_SellStyle(DbBase db, object data)
        {
            db.Insert("u_sellstyle", data);
        }

        // 提取单据sku
        public DbArray Get_JST_SellSku(DbBase db, object data)
        {
            // Builds per-SKU lines grouped by b_clothing id, using the same price and discount
            // formulas as the style query. Rows are ordered by style and then clothing code, so
            // lines of one style sit together.
            var cmdtxt = @"
                    SELECT
	                    --dbo.func_id() AS id,
	                    --@sellid AS code,--发货单主表单据编号
	                    --MAX(F.[id]) AS style_code,--发货款式表单据编号
	                    D.[id] AS clothing_id,
	                    MAX(D.style_id) AS style_id,
	                    SUM(b.[qty]) AS nums,

	                    MAX(ISNULL(E.[J_cost],0)) AS j_cost,
	                    MAX(ISNULL(E.[J_price],0)) AS j_price,
	                    MAX(ISNULL(E.[x_price],0)) AS x_price,
	                    CAST(((ISNULL(SUM(B.sale_amount),0))/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) END))/MAX((CASE WHEN ISNULL(E.[x_price],1)=0 THEN 1 ELSE ISNULL(E.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
							
	                    CAST((ISNULL(SUM(B.sale_amount),0))/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) END) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	                    NULL AS comment
                    FROM  [dbo].BRILARO_JST_Sell A
                        INNER JOIN [dbo].BRILARO_JST_SellSub B ON A.order_key=B.order_key
	                    INNER JOIN [dbo].[B_clothing] D ON B.sku_id=D.clothingid
	                    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                    WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.issell, 0)=@issell
                    GROUP BY D.[id]
                    ORDER BY MAX(D.styleid),MAX(D.clothingid) ";

            return db.Query(cmdtxt,data);
        }

        // 增加销售单sku
        public void Add_JST_SellSub(DbBase db, object data)
        {
            db.Insert("u_sellsub",data);
        }

        // 提取单据信息
        public DbObject Get_JST_SellSummany(DbBase db,string code)
        {
            // Totals the u_sellsub lines saved under this code: quantity, plus s_price, j_cost,
            // x_price and j_price each weighted by nums. A document with no lines gives NULL for
            // each total.
            var cmdtxt = @"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_sellsub
                                WHERE
                                    code = @code ";
            return db.Single(cmdtxt,new { code=code});
        }

        // 更新单据props
        public void Update_JST_Summany(DbBase db,object data,string id)
        {
            // Writes the given fields onto the u_sell row whose id matches.
            db.Update("u_sell", data, new { id = id });
        }

        // 更新加工发货是否生成状态
        public void Edit_JST_SellState(DbBase db, object data)
        {
            // Stores the caller's issell and sellid and stamps selldate. A non-empty sellid keeps
            // the claim query from resetting or reselecting the row, while writing issell 0 with
            // an empty sellid puts it back among the pending rows.
            var cmdtxt = @"UPDATE [dbo].BRILARO_JST_Sell SET ISSell =@ISSell,[selldate]=GETDATE(),[sellid]=@sellid WHERE [order_key]=@order_key and ISNULL([io_id],0) = @io_id";
            db.Execute(cmdtxt, data);
        }

    }
}
