/*
 * Holds one log entry for a work item: its interface, group, item ID, numeric state and message,
 * plus an identifier created by the full constructor.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace CALDEREN.JSTInterface.DataAccess
{
	public class en_LogMessage
	{
		public en_LogMessage()
		{

		}
		public en_LogMessage(string _interfaceID, string _workGroupID, string _workID, int _workState,string _workMessage)
		{
			// Each call makes a new GUID string, so entries get distinct IDs; the empty
			// constructor leaves LogID null.
			this.LogID = Guid.NewGuid ().ToString ();
			this.interfaceID = _interfaceID;
			this.workGroupID = _workGroupID;
			this.workID = _workID;
			this.workState = _workState;
			this.workMessage = _workMessage;
		}
        public string LogID { get; set; }
		public string interfaceID { get; set; }
		public string workGroupID{ get; set; }
		public string workID { get; set; }
		public int workState { get; set; }
		public string workMessage { get; set; }
	
	}
}
