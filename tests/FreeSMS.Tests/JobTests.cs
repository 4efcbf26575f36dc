/*
 * Drives GMarket against one in-memory test server, started once for the class; LogIn routes each
 * provider through it as proxy, so all tests share its accounts and messages.
 */
using System;
using System.Net;
using System.Text;
using Xunit;

namespace SolvaVo.App.FreeSMS
{
	// Each job through GMarket and the stand-in server, joined as Program joins them.
	public class JobTests
	{
		/// <summary>
		/// Each account is id:password:name:remaining; port 0 lets the server choose a free port.
		/// </summary>
		static int ThePort = GMarketServer.Server.Listen(0, "login:pw:김로그인:5", "status:pw:이상태:5", "send:pw:박전송:5");

		static ISMSProvider LogIn(string id, string password)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			ISMSProvider aProvider = new GMarket();
			aProvider.TheProxy = new WebProxy("http://127.0.0.1:" + ThePort);
			aProvider.Login(id, password);
			return aProvider;
		}

		static void Send(ISMSProvider provider, string recipient, string message)
		{
			SMS anSMS = new SMS();
			anSMS.Recipients = new string[] { recipient };
			anSMS.MyNumber = "0101112222";
			anSMS.Pages = Program.CutPages(message, provider.BytesPerPage);
			provider.Send(anSMS);
		}

		[Fact]
		public void LoginRefusesALongIDAndAWrongPassword()
		{
			LogIn("login", "pw");
			// Assert.Throws needs the exact type Exception, and these texts differ from the
			// server's pages, so the provider produces them.
			Assert.Equal("ID가 잘못되었습니다.", Assert.Throws<Exception>(() => LogIn("login678901", "pw")).Message);
			Assert.Equal("ID나 비밀 번호를 확인하십시오.", Assert.Throws<Exception>(() => LogIn("login", "wrong")).Message);
		}

		[Fact]
		public void StatusIsTheAccountsAndDropsByOneAPage()
		{
			ISMSProvider aProvider = LogIn("status", "pw");
			AccountStatistics aStat = aProvider.GetStatus();
			Assert.Equal("이상태", aStat.UserName);
			Assert.Equal(5, aStat.Max);
			// 41 '가' are 82 EUC-KR bytes; the test expects them to go as two pages, each taking
			// one from the remaining count.
			Send(aProvider, "01012345678", new string('가', 41));
			Assert.Equal(3, aProvider.GetStatus().Max);
		}

		[Fact]
		public void SendGoesInPagesAndHistoryListsThem()
		{
			ISMSProvider aProvider = LogIn("send", "pw");
			string aMessage = "a" + new string('가', 50);
			Send(aProvider, "01012345678", aMessage);
			Send(aProvider, "12345", "틀린 번호");
			SentHistory[] aHistories = aProvider.GetHistories();

			// Four rows: this account's three sendbox rows (two pages, then the send that fails
			// because 12345 is not an 01 mobile number) and the same failure again from the failed
			// list, which covers every account and has no date. The count holds only while other
			// tests send nothing that fails.
			Assert.Equal(4, aHistories.Length);
			Assert.Equal(aMessage, aHistories[0].Message + aHistories[1].Message);
			for (int anIndex = 0; anIndex < 2; anIndex++)
			{
				Assert.True(Encoding.GetEncoding("EUC-KR").GetByteCount(aHistories[anIndex].Message) <= 80);
				Assert.Equal("성공", aHistories[anIndex].Status);
				Assert.NotNull(aHistories[anIndex].Sent);
			}
			Assert.Equal("실패", aHistories[2].Status);
			Assert.Equal("12345", aHistories[3].Recipients[0]);
			Assert.Equal("실패", aHistories[3].Status);
			Assert.Null(aHistories[3].Sent);
		}
	}
}
