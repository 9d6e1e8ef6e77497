/*
 * Builds retail documents (u_retail) from JST sale rows in LZJ_JST_Sell whose sale document
 * (u_sell) already exists. Sel_JSTRetailSource claims pending rows by setting isretail to 10. For
 * each row, the received u_sell header, style rows and sub rows are read and copied into u_retail,
 * u_retailstyle and u_retailsub with quantities unchanged. Totals are then recomputed from
 * u_retailsub, and EditJSTRetailState writes the outcome back to the source row.
 */
using System;
using System.Linq;
using Cloud.Public;
using System.Data;

namespace CALDEREN.JSTInterface.DataAccess
{
    /// <summary>
    /// 零售单-生成聚水潭
    /// </summary>
    public class DARetailAdd
    {
        #region 获取聚水潭零售数据

        /// <summary>
        /// 获取聚水潭零售数据
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DataTable Sel_JSTRetailSource(DbBase db)
        {
            // Rows stuck at isretail 10 are set back to 0 when more than one hour boundary has
            // passed since retaildate, or since modified if it is NULL. For example, 09:10 to
            // 11:00 counts 2 and is reset. A row qualifies when issell = 1, sellid is set,
            // isretail is 0 and retailid is empty. Its shop_id, as text, must equal a
            // b_depot.depotid. The chosen rows are then locked at 10 by order_key and io_id, with
            // NULL treated as 0.
            string sql = @"
IF OBJECT_ID('tempdb..#JST_Retail')<>0 drop table #JST_Retail;

--将超过1个小时[正在生成中]的单据状态恢复成未生成状态
UPDATE [dbo].[LZJ_JST_Sell] SET isretail=0 
WHERE 
ISNULL(issell, 0) = 1
AND ISNULL(sellid,'') !=''
AND ISNULL(isretail, 0)=10 
AND ISNULL(retailid,'')=''
AND DATEDIFF(HOUR,ISNULL(retaildate,CONVERT(DATETIME,modified)),GETDATE())>1 ;

SELECT 
	a.[order_key],
	ISNULL(A.io_id,0) AS io_id,
    a.[sellid] AS u_sell_code,
    --convert(varchar(50),isnull(a.o_id,0))+' '+ convert(varchar(50),isnull(A.io_id,0)) AS code ,
	B.depotid
into #JST_Retail
FROM
    [dbo].LZJ_JST_Sell A
    INNER JOIN [dbo].[b_depot] B ON CONVERT(VARCHAR(100),A.shop_id)= B.[depotid]
WHERE
	ISNULL(A.issell, 0) = 1
	AND ISNULL(A.sellid,'') !=''
    AND ISNULL(a.[isretail],0)=0 
	and ISNULL(a.retailid,'')='' --未生成零售单
ORDER BY
    A.modified desc
                
--将单据状态锁定，避免生成重复
UPDATE LZJ_JST_Sell SET isretail=10,retaildate=GETDATE() WHERE EXISTS (SELECT TOP 1 1 FROM #JST_Retail B WHERE B.[order_key]=LZJ_JST_Sell.[order_key] AND B.io_id=ISNULL(LZJ_JST_Sell.io_id,0));

SELECT * FROM #JST_Retail;
";
            return db.QueryTable(sql);
        }
        #endregion

        #region 获取聚水潭零售单内容

        public DbObject Get_u_sell(DbBase db, object data)
        {
            // Only sales with get_sure = 1 are returned. d_type is the constant 1, and the sale's
            // own depot_id is kept.
            return db.Single(@"
                            SELECT
                                A.id as u_sell_id,
                                A.[code] as u_sell_code ,
                                A.selltype ,
                                A.salestype ,
                                1 AS [d_type] ,
                                A.[depot_id] ,
                                A.set_date ,
                                A.comment ,
                                A.cr_name ,
                                A.cr_user ,
                                A.cr_date
                            FROM
                                [dbo].[u_sell] A
                                INNER JOIN [dbo].[b_depot] B ON A.[depot_id] = B.[id]
                            WHERE A.[code]=@u_sell_code and isnull(A.get_sure,0)=1
                            ",data);
        }

        #endregion

        #region 创建聚水潭零售单

        public void AddSellRetail(DbBase db, object data)
        {
            db.Insert("u_retail", data);
        }
        #endregion

        #region 获取聚水潭零售单的款色数据

        public DbArray Get_u_sellstyle(DbBase db, object data)
        {
            // Quantities are copied as they are (positive, unlike the return path), and states is
            // always 0. Rows are matched on u_sellstyle.code = @u_sell_id.
            string sql = @"
	                    SELECT
                            [id] ,
                            0 AS states,
                            --[code] ,
                            [boxid] ,
                            [style_id] ,
                            [nums] ,
                            [j_cost] ,
                            [j_price] ,
                            [x_price] ,
                            [discount] ,
                            [s_price] ,
                            [comment]
                        FROM
                            [dbo].[u_sellstyle] A
                        WHERE
                            A.[code]=@u_sell_id
                ";
            return db.Query(sql,data);
        }

        #endregion

        #region 增加聚水潭零售单款色数据

        public void Add_u_retailstyle(DbBase db, object data)
        {
            db.Insert("u_retailstyle", data);
        }
        #endregion

        #region 获取聚水潭零售单明细数据

        public DbArray Get_u_sellsub(DbBase db, object data)
        {
            // Each line gets its style_id from b_clothing; a line whose clothing_id is missing
            // there is dropped by the INNER JOIN.
            string sql = @"
                    SELECT
                        --[id] ,
                        --[code] ,
                        --[style_code] ,
                        B.[style_id],
                        A.[clothing_id] ,
                        A.[nums] ,
                        A.[j_cost] ,
                        A.[j_price] ,
                        A.[x_price] ,
                        A.[discount] ,
                        A.[s_price] ,
                        A.[comment]
                    FROM
                        [dbo].[u_sellsub] A
                        INNER JOIN [dbo].[b_clothing] b ON A.[clothing_id] = b.[id]
                    WHERE
                        A.[code] = @u_sell_id
                ";
            return db.Query(sql,data);
        }
        #endregion

        #region 增加聚水潭零售单明细数据

        public void Add_u_retailsub(DbBase db, object data)
        {
            db.Insert("u_retailsub", data);
        }
        #endregion

        #region 修改聚水潭零售单金额数据

        /// <summary>
        /// 修改聚水潭零售单金额数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="u_retail_id"></param>
        public void Update_u_retail_Summany(DbBase db, string u_retail_id)
        {
            // Valid only after every u_retailsub row for the retail is inserted, since the totals
            // come from those rows.
            updatesummany(db, u_retail_id);
        }

        public DataTable GetSummany(DbBase db, string code)
        {
            // An aggregate with no GROUP BY always returns one row; with no matching lines every
            // column is NULL.
            return db.QueryTable("select sum(nums) as znums,sum(nums*s_price) as spsums,sum(nums*j_cost) as jcsums,\r\n" +
                "sum(nums*x_price) as xpsums,sum(nums*j_price) as jpsums from u_retailsub where code=@code", new { code = code });
        }

        public void updatesummany(DbBase db, string code)
        {
            DataTable dtItems = GetSummany(db, code);
            //修改合计
            var item = new
            {
                znums = dtItems.Rows[0]["znums"]
                ,
                spsums = dtItems.Rows[0]["spsums"]
                ,
                jcsums = dtItems.Rows[0]["jcsums"]
                ,
                xpsums = dtItems.Rows[0]["xpsums"]
                ,
                jpsums = dtItems.Rows[0]["jpsums"]
                ,
                real_pay = dtItems.Rows[0]["spsums"]
            };
            db.Update("u_retail", item,new { id = code });
        }

        #endregion

        #region 更新聚水潭零售单对应零售单据生成状态

        public void EditJSTRetailState(DbBase db, object data)
        {
            // Writes the final isretail state and retailid for the source row, matching io_id with
            // NULL as 0, and stamps retaildate.
            db.Execute(@"UPDATE [dbo].LZJ_JST_Sell SET isretail =@isretail,[retaildate]=GETDATE(),[retailid]=@retailid WHERE [order_key]=@order_key and ISNULL([io_id],0) = @io_id", data);
        }
        #endregion
    }
}
