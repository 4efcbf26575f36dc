/*
 * Program sets TheProxy and calls Login before GetStatus, Send or GetHistories; BytesPerPage sets
 * the page size that CutPages cuts to.
 */
namespace SolvaVo.App.FreeSMS
{
	interface ISMSProvider
	{
		void ShowAboutDialog();
		void ShowSettingsDialog();
		System.Net.WebProxy TheProxy { get; set; }
		bool SupportsHistory { get; }
		int BytesPerPage { get; }
		bool SupportsAddressBook { get; }
		string Name { get; }
		Contact[] GetAddressBook();
		SentHistory[] GetHistories();
		void Login(string id, string password);
		AccountStatistics GetStatus();
		void Send(SMS package);
	}
}
