/*
 * Entry type of the address book that ISMSProvider.GetAddressBook returns.
 */
namespace SolvaVo.App.FreeSMS
{
	class Contact
	{
	}
}
