/*
 * Writes two kinds of rows through the DbFactory passed in: interface-call log entries to
 * lzj_GY_InterfaceLog and progress entries to lzj_GY_WorkProgress. Each public method stamps one
 * field on the entity, then hands the whole entity to a private insert.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.JSTInterface.SqlServer;
namespace CALDEREN.JSTInterface.DataAccess
{
    public class DALog
    {
        #region 添加调接口日志

        public void SetLogMessage(DbFactory db, en_LogMessage en_log)
        {
            // Any LogID the caller set is replaced, so every call inserts a row under a fresh
            // GUID.
            en_log.LogID = System.Guid.NewGuid().ToString();
            LogMessage(db, en_log);
        }

        #endregion

        #region 写进度日志

        public void SetProgressState(DbFactory db, en_Progress en_pro)
        {
            // OperTime is overwritten with the local clock at the time of the call.
            en_pro.OperTime = System.DateTime.Now;
            ProgressState(db, en_pro);
        }
        #endregion

        #region 添加调接口日志
        private void LogMessage(DbFactory db, object data)
        {
            db.Insert("lzj_GY_InterfaceLog", data);
        }
        #endregion

        #region 写进度日志

        private void ProgressState(DbFactory db, object data)
        {
            db.Insert("lzj_GY_WorkProgress", data);
        }
        #endregion
    }
}
