/*
 * Turns pending return records in BRILARO_JST_RetSell into outbound return documents. One query
 * claims pending rows by moving isout to 10. For each claimed row, the header, style and SKU reads
 * filter on order_key, io_id and isout, so they see the row only when @isout carries its current
 * value. The insert methods write those results into u_outindentset and its style and SKU tables,
 * and the SKU totals are summed back onto the header. EditOutindentState then records the final
 * isout and the created document ids, and SetOutindentsetSub copies the staged lines into
 * u_outindentstyle and u_outindentsub under a second code.
 */
using System.Data;
using Cloud.Public;

namespace CALDEREN.JSTInterface.DataAccess
{
    public class DAOutindentAdd
    {
        /// <summary>
        /// Runs as one batch. First it resets to 0 any row stuck at isout 10 with no outsetid once
        /// DATEDIFF in hours from outdate (or modified, when outdate is null) exceeds 1, so a
        /// failed run does not strand it. It then stages pending rows that have at least one SKU
        /// line with a non-empty sku_id and non-zero qty, and whose company, warehouse and shop all
        /// match in b_merchant and b_depot. Finally it locks exactly the staged rows at isout 10
        /// and returns them with the warehouse depotid.
        /// </summary>
        public DataTable Sel_JSTOutindentSource(DbBase db)
        {
            string sql = @"
IF OBJECT_ID('tempdb..#JST_RetSell')<>0 drop table #JST_RetSell;

--将超过1个小时[正在生成中]的单据状态恢复成未生成状态
UPDATE [dbo].[BRILARO_JST_RetSell] SET isout=0 
WHERE ISNULL(isout, 0)=10 
AND ISNULL(outsetid,'')=''
AND DATEDIFF(HOUR,ISNULL(outdate,CONVERT(DATETIME,modified)),GETDATE())>1 ;

SELECT 
	a.[order_key],
	ISNULL(A.io_id,0) AS io_id, 
    --convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS code ,
	 C.depotid
into #JST_RetSell
FROM
    [dbo].BRILARO_JST_RetSell A
     INNER JOIN [dbo].b_merchant M ON A.wms_co_id = M.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND M.id = C.merchant_id
	 INNER JOIN [dbo].[b_depot] D ON CONVERT(VARCHAR(100), A.shop_id) = D.[depotid]
WHERE
    ISNULL(a.[isout],0)=0 
	and ISNULL(a.outsetid,'')='' --未生成
    AND  EXISTS (SELECT TOP 1 1 FROM [dbo].[BRILARO_JST_RetSellSub] C WHERE A.[order_key]=C.[order_key] AND ISNULL(C.sku_id,'') !='' AND ISNULL(C.qty,0) != 0 )
ORDER BY
    A.modified desc
                
--将单据状态锁定，避免生成重复
UPDATE BRILARO_JST_RetSell SET isout=10,outdate=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #JST_RetSell B WHERE B.[order_key]=BRILARO_JST_RetSell.[order_key] AND B.io_id=ISNULL(BRILARO_JST_RetSell.io_id,0));
SELECT * FROM #JST_RetSell;
";

            return db.QueryTable(sql);
        }
        // 提取出库单的单据信息
        public DbObject Get_JST_Outindent(DbBase db, object data)
        {
            // bill joins as_id and io_id with a space, turning nulls into 0, so as_id 123 and
            // io_id 45 give "123 45". The shop depot (D) fills setdepot_id and setmerchant_id, and
            // the warehouse depot matched through wh_id (C) fills depot_id and merchant_id. The
            // creator comes from plat_user through zhx_user, so a row without a matching user
            // yields nothing.
            string sql = @"
SELECT
     CONVERT(VARCHAR(50), ISNULL(A.as_id, 0)) + ' '+ CONVERT(VARCHAR(50), ISNULL(A.io_id, 0)) AS bill ,
     '线上退货' AS selltype ,
     '无' AS salestype ,
     0 AS d_type ,

	d.[merchant_id] AS setmerchant_id,
	d.id AS setdepot_id,
	c.id AS depot_id,
	c.[merchant_id] AS merchant_id,

     CONVERT(DATETIME, A.modified) AS set_date ,
     CONVERT(DATETIME, A.modified) AS get_date ,
     A.remark AS comment ,
     U.username AS cr_name ,
     U.userid AS cr_user ,
     CONVERT(DATETIME, A.modified) AS cr_date
FROM [dbo].BRILARO_JST_RetSell A
     INNER JOIN [dbo].b_merchant M ON A.wms_co_id = M.merchantid
     INNER JOIN [dbo].[b_depot] C ON A.wh_id = C.ec_depotid AND M.id = C.merchant_id
	 INNER JOIN [dbo].[b_depot] D ON CONVERT(VARCHAR(100), A.shop_id) = D.[depotid]
	 INNER JOIN plat_user U ON A.zhx_user=U.[userid]
WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.isout, 0)=@isout
                            ";

            return db.Single(sql,data);

        }

        // 增加退货出库单
        public void AddGYOutindent(DbBase db, object data)
        {
            db.Insert("u_outindentset", data);
        }

        // 查款
        public DbArray Get_JST_RetSellStyle(DbBase db, object data)
        {
            // Groups the return's SKU lines by style. s_price is total sale_amount over total qty,
            // and discount is s_price over the style's x_price, with a zero qty total or a zero
            // x_price replaced by 1. For example, amounts summing to 300 over qty 2 give s_price
            // 150, and with x_price 200 a discount of 0.75. boxid is always '00001'.
            string sql = @"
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
                    FROM  [dbo].BRILARO_JST_RetSell A
                        INNER JOIN [dbo].BRILARO_JST_RetSellSub B ON A.order_key=B.order_key
	                    INNER JOIN [dbo].[B_clothing] D ON B.sku_id=D.clothingid
	                    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                    WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.isout, 0)=@isout
                    GROUP BY D.style_id
                    ORDER BY D.style_id
                ";

            return db.Query(sql,data);
        }

        // 增加单据款式
        public void Add_u_outindentsetstyle(DbBase db, object data)
        {
            db.Insert("u_outindentsetstyle", data);
        }

        // 查SKU
        public DbArray Get_JST_RetSellSub(DbBase db, object data)
        {
            // Uses the same price and discount formulas as the style query but groups per
            // b_clothing id, so each SKU appears once with its summed qty. style_id is carried
            // through MAX because it is not a grouping column, and rows are ordered by style and
            // then clothing code.
            string sql = @"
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
	                    CAST(((ISNULL(SUM(B.sale_amount),0))/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) end))/MAX((CASE WHEN ISNULL(E.[x_price],1)=0 THEN 1 ELSE ISNULL(E.[x_price],1) END)) AS DECIMAL(18,6)) AS discount,
	                    CAST((ISNULL(SUM(B.sale_amount),0))/(CASE WHEN ISNULL(SUM(b.[qty]),1)=0 THEN 1 ELSE ISNULL(SUM(b.[qty]),1) end) AS DECIMAL(18,6)) AS s_price,--管易按SKU汇总：(让利后金额+物流费用)/总数量
	                    NULL AS comment
                    FROM  [dbo].BRILARO_JST_RetSell A
                        INNER JOIN [dbo].BRILARO_JST_RetSellSub B ON A.order_key=B.order_key
	                    INNER JOIN [dbo].[B_clothing] D ON B.sku_id=D.clothingid
	                    INNER JOIN [dbo].[b_style] E ON D.[style_id]=E.[id]
                    WHERE A.[order_key]=@order_key and isnull(A.io_id,0)=@io_id AND ISNULL(A.isout, 0)=@isout
                    GROUP BY D.[id]
                    ORDER BY MAX(D.styleid),MAX(D.clothingid) ";

            return db.Query(sql,data);
        }

        // 增加sku明细
        public void Add_u_outindentsetsub(DbBase db, object data)
        {
            db.Insert("u_outindentsetsub",data);
        }

        // 提取单据信息
        public DbObject GetOutindentSummany(DbBase db, string code)
        {
            // Sums quantity and the nums-weighted s_price, j_cost, x_price and j_price over the
            // SKU lines saved under this code. With no lines, every total comes back NULL rather
            // than 0.
            return db.Single(@"
                                SELECT
                                    SUM(nums) AS znums ,
                                    SUM(nums * s_price) AS spsums ,
                                    SUM(nums * j_cost) AS jcsums ,
                                    SUM(nums * x_price) AS xpsums ,
                                    SUM(nums * j_price) AS jpsums
                                FROM
                                    u_outindentsetsub
                                WHERE
                                    code = @code ",
                new
                {
                    code
                });
        }

        // 更新单据头
        public void UpdateOutindentSummany(DbBase db, object data, string id)
        {
            // Writes the given values onto the u_outindentset row whose id matches.
            db.Update("u_outindentset", data, new { id });
        }

        // 更新出库取消等状态
        public void EditOutindentState(DbBase db, object data)
        {
            // Sets isout to the caller's value and stamps outdate. The claim query resets and
            // reselects only rows whose outsetid is empty, so storing a non-empty outsetid here
            // keeps the row from being claimed again.
            var cmdtxt = @"UPDATE [dbo].BRILARO_JST_RETSell SET isout =@isout,[outdate]=GETDATE(),[outsetid]=@outsetid,outgetid=@outgetid WHERE [order_key]=@order_key and ISNULL([io_id],0) = @io_id";
            db.Execute(cmdtxt, data);
        }


        // 提取收货单头
        public DbObject getOutindentset(DbBase db,string id)
        {
            var cmdtxt = @"select * from u_outindentset where id=@id";
            // Returns every column of the u_outindentset header with this id.
            return db.QueryItem(cmdtxt,new {id=id});
        }

        public void SetOutindentsetSub(DbBase db,string id,string code)
        {
            // @id is the code the staged lines were saved under, and @code is the target document
            // code. The style insert must run first, because the SKU insert finds its style_code
            // by joining the newly written u_outindentstyle rows on code and on the SKU's style_id
            // through b_clothing. A SKU whose style has no copied row is dropped, and each copied
            // row gets a fresh id from dbo.func_newid.
            var cmdtxt = @"--款式明细
INSERT INTO dbo.u_outindentstyle(id,code,boxid,style_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid() AS id,@code AS code,boxid,style_id,a.nums,a.j_cost,
	a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM dbo.u_outindentsetstyle a
WHERE a.code=@id;

--数量明细
INSERT INTO u_outindentsub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price,comment)
SELECT dbo.func_newid(),@code,b.id,a.clothing_id,a.nums,a.j_cost,a.j_price,a.x_price,a.discount,a.s_price,a.comment
FROM u_outindentsetsub a,dbo.b_clothing c,u_outindentstyle b
WHERE a.code=@id AND b.code=@code AND a.clothing_id=c.id AND c.style_id = b.style_id;";
            db.Execute(cmdtxt,new {id=id,code=code});
        }

    }

}
