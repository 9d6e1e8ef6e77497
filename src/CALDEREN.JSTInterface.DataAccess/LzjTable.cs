namespace CALDEREN.JSTInterface.SqlServer
{
    /// <summary>
    /// 数据库表名
    /// </summary>
    public class LzjTable
    {
        /// <summary>
        /// 仓库
        /// </summary>
        public const string b_depot = "b_depot";
    }
}
