using System;

namespace SolvaVo.App.FreeSMS
{
	class SentHistory
	{
		public string[] Recipients;
		// Null for a failed page, which has no date.
		public DateTime? Sent;
		public string Message;
		public string Status;
	}
}
