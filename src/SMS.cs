/*
 * One outgoing message: Pages come from CutPages, plus recipients and the sender's MyNumber.
 */
namespace SolvaVo.App.FreeSMS
{
	class SMS
	{
		public string[] Recipients;
		public string MyNumber;
		public string[] Pages;
	}
}
