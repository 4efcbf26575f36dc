/*
 * Server kinds for AccountStatistics.ServerType; GMarket is the only one.
 */
namespace SolvaVo.App.FreeSMS
{
	enum AccountStatisticsType
	{
		GMarket
	}
}
