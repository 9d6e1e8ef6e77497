/*
 * Holds the state of one tracked job: overall and current task text, total and current counts, a
 * numeric status and a note. It can also carry the internal and external order ids and a JSON
 * payload. Each constructor assigns only the values it is given.
 */
using System;

namespace CALDEREN.JSTInterface.DataAccess
{
    public class en_Progress
    {
        public en_Progress()
        { }

        /// <summary>
        /// Leaves OperTime, ZhxOrder, GYOrder, UpNum, UpStatus and OpJson at their defaults.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, int _NowStatus, string _WorkInfo)
        {
            ProgressID = _ProgressID;
            AllWork = _AllWork;
            NowWork = _NowWork;
            AllNum = _AllNum;
            NowNum = _NowNum;
            NowStatus = _NowStatus;
            WorkInfo = _WorkInfo;
        }
        /// <summary>
        /// Assigns the same values as the seven-argument form plus the two order ids and OpJson;
        /// OperTime, UpNum and UpStatus still keep their defaults.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum, int _NowNum, int _NowStatus, string _WorkInfo,string _ZhxOrder,string _GYOrder,string _OpJson)
        {
            ProgressID = _ProgressID;
            AllWork = _AllWork;
            NowWork = _NowWork;
            AllNum = _AllNum;
            NowNum = _NowNum;
            NowStatus = _NowStatus;
            WorkInfo = _WorkInfo;
            this.ZhxOrder =_ZhxOrder;
            this.GYOrder=_GYOrder;
            this.OpJson=_OpJson;
        }

        public string ProgressID { get; set; }

        /// <summary>
        /// 总任务
        /// </summary>
        public string AllWork { get; set; }

        /// <summary>
        /// 当前任务
        /// </summary>
        public string NowWork { get; set; }

        /// <summary>
        /// 总条数
        /// </summary>
        public int AllNum { get; set; }

        /// <summary>
        /// 当前条数
        /// </summary>
        public int NowNum { get; set; }

        /// <summary>
        /// 当前状态 Create Work Success Failed
        /// </summary>
        public int NowStatus { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string WorkInfo { get; set; }

        /// <summary>
        /// 最后操作时间
        /// </summary>
        public DateTime OperTime { get; set; }

        /// <summary>
        /// 对应的CRM的销售单ID
        /// </summary>
        public string ZhxOrder { get; set; }

        /// <summary>
        /// 对应的外部系统的销售单ID
        /// </summary>
        public string GYOrder { get; set; }

        /// <summary>
        /// UpNum and UpStatus are assigned by no constructor here, so they stay 0 unless set
        /// directly.
        /// </summary>
        public int UpNum { get; set; }
        public int UpStatus { get; set; }
        /// <summary>
        /// Stored exactly as given; nothing in this class parses or checks the JSON.
        /// </summary>
        public string OpJson { get; set; }
    }
}
