/*
 * Holds what GetStatus reports; Program prints Max as the remaining count.
 */
namespace SolvaVo.App.FreeSMS
{
	class AccountStatistics
	{
		public AccountStatisticsType ServerType;
		public string UserName;
		public int Used;
		public int Max;
	}
}
