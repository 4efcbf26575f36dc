/*
 * Adapts a web site's member SMS service to ISMSProvider by scraping its HTML pages with one
 * shared SWebAgent. Login posts the credentials and then walks two more pages, handing hidden form
 * values from one response to the next request. GetHistories, GetStatus and Send then issue
 * further requests through the same agent, so they depend on whatever session that agent carries
 * after Login. Every request and form post made with TheKoreanEncoding uses EUC-KR, which also
 * decides how message length is counted.
 */
using System;
using System.Collections.Generic;
using System.Text;

using SolvaVo.Library.Web;

namespace SolvaVo.App.FreeSMS
{
	class GMarket : ISMSProvider
	{
		SWebAgent TheWebAgent;
		/// <summary>
		/// Shared by the agent, the login and send posts, and the byte count of each page, so text
		/// is encoded the same way everywhere.
		/// </summary>
		Encoding TheKoreanEncoding;

		public GMarket()
		{
			TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
			TheWebAgent = new SWebAgent(TheKoreanEncoding);
		}

		public void ShowAboutDialog()
		{
			return;
		}

		public void ShowSettingsDialog()
		{
			return;
		}

		public System.Net.WebProxy TheProxy
		{
			get { return TheWebAgent.TheProxy; }
			set { TheWebAgent.TheProxy = value; }
		}

		public bool SupportsHistory
		{
			get { return true; }
		}

		public int BytesPerPage
		{
			// Also sent as msgLen2 with every page in Send.
			get { return 80; }
		}

		public bool SupportsAddressBook
		{
			get { return false; }
		}

		public string Name
		{
			get { return "G마켓"; }
		}

		public Contact[] GetAddressBook()
		{
			return null;
		}

		/// <summary>
		/// Builds one list from two pages. The cursor anIndex only moves forward, so each row's
		/// fields must appear in this order: two detail links holding recipient and message, four
		/// centred count cells, then the date.
		/// </summary>
		public SentHistory[] GetHistories()
		{
			System.Globalization.CultureInfo aCultureInfo = new System.Globalization.CultureInfo("ko-KR");

			TheWebAgent.GoToNext("http://gms.gmarket.co.kr/resultbox/sendbox/msg_sendbox.php");
			string aHTML = TheWebAgent.SendRequestAndReadAllHtml();

			int aStart = 0;
			int anIndex = 0;
			List<SentHistory> aHistoryList = new List<SentHistory>();
			while (true)
			{
				aStart = aHTML.IndexOf("javascript:SendBoxDetailLink", anIndex);
				if (aStart == -1)
					break;
				aStart = aHTML.IndexOf(">", aStart) + 1;

				anIndex = aHTML.IndexOf("<", aStart);
				string aRecipient = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("javascript:SendBoxDetailLink", anIndex);
				aStart = aHTML.IndexOf(">", aStart) + 1;
				anIndex = aHTML.IndexOf("<", aStart);
				string aMessage = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("center\">", anIndex);
				aStart += "center\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aTotalSent = aHTML.Substring(aStart, anIndex - aStart);
				
				aStart = aHTML.IndexOf("center\">", anIndex);
				aStart += "center\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aSuccessSent = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("center\">", anIndex);
				aStart += "center\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aFailSent = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("center\">", anIndex);
				aStart += "center\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aWaitSent = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("\">", anIndex);
				aStart += "\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aDate = aHTML.Substring(aStart, anIndex - aStart);

				int aNumTotalSent;
				int aNumSuccessSent;
				int aNumFailSent;
				int aNumWaitSent;
				try
				{
					// A "-" cell counts as zero. Any other non-numeric text makes int.Parse throw,
					// and the catch below turns that into a single generic exception without the
					// parse details.
					if (aTotalSent == "-")
						aNumTotalSent = 0;
					else
						aNumTotalSent = int.Parse(aTotalSent);
					if (aSuccessSent == "-")
						aNumSuccessSent = 0;
					else
						aNumSuccessSent = int.Parse(aSuccessSent);
					if (aFailSent == "-")
						aNumFailSent = 0;
					else
						aNumFailSent = int.Parse(aFailSent);
					if (aWaitSent == "-")
						aNumWaitSent = 0;
					else
						aNumWaitSent = int.Parse(aWaitSent);
				}
				catch
				{
					throw new Exception("웹 서버의 응답이 예상과 다릅니다.");
				}

				SentHistory aHistory = new SentHistory();
				aHistory.Recipients = new string[] { aRecipient };
				// The date text is read with Korean culture rules, not the machine's current
				// culture.
				aHistory.Sent = DateTime.Parse(aDate, aCultureInfo);
				aHistory.Message = aMessage;
				// Order matters. For example, total 3 with success 3 gives success, and total 3
				// with success 1 and fail 2 gives partial success. Total 3 with success 0, fail 1
				// and wait 1 matches no branch and falls through to the formatted breakdown. An
				// all-"-" row gives 0 == 0 and counts as success.
				if (aNumTotalSent == aNumSuccessSent)
				{
					aHistory.Status = "성공";
				}
				else if (aNumTotalSent == aNumFailSent)
				{
					aHistory.Status = "실패";
				}
				else if (aNumTotalSent == aNumWaitSent)
				{
					aHistory.Status = "대기 중";
				}
				else if (aNumSuccessSent > 0 && aNumFailSent > 0)
				{
					aHistory.Status = "일부 성공";
				}
				else
				{
					aHistory.Status = String.Format("전체 {0}, 성공 {1}, 실패 {2}, 대기 중 {3}", aNumTotalSent, aNumSuccessSent, aNumFailSent, aNumWaitSent);
				}
				aHistoryList.Add(aHistory);
			}


			// Second source, read from another host. Each entry's message is the text after a
			// wrap="hard" tag, and its recipient is the text after the next checkbox tag. No date
			// is read, and every entry here is reported as failed.
			TheWebAgent.GoToNext("http://smszone.hanafos.com/MyPage/SMS_List_Details2_pop.asp");
			aHTML = TheWebAgent.SendRequestAndReadAllHtml();
			aStart = 0;
			anIndex = 0;
			while (true)
			{
				aStart = aHTML.IndexOf("wrap=\"hard\">", anIndex);
				if (aStart == -1)
					break;
				aStart += "wrap=\"hard\">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aMessage = aHTML.Substring(aStart, anIndex - aStart);

				aStart = aHTML.IndexOf("checkbox", anIndex);
				aStart = aHTML.IndexOf(">", aStart);
				aStart += ">".Length;
				anIndex = aHTML.IndexOf("<", aStart);
				string aRecipient = aHTML.Substring(aStart, anIndex - aStart);

				SentHistory aHistory = new SentHistory();
				aHistory.Message = aMessage;
				aHistory.Recipients = new string[] { aRecipient };
				aHistory.Status = "실패";
				aHistoryList.Add(aHistory);
			}

			return aHistoryList.ToArray();
		}

		public void Login(string id, string password)
		{
			// A longer id is rejected before any request is made.
			if (id.Length > 10)
			{
				throw new Exception("ID가 잘못되었습니다.");
			}

			TheWebAgent.GoToNext("https://www.gmarket.co.kr/challenge/login.asp");
			StringPost aPost = new StringPost(TheKoreanEncoding);
			// Fixed form fields go first, then the encoded id and password, then more fixed
			// fields. The trailing raw string starts with '&' to join onto the fields before it.
			aPost.AddRawItems("command=login&url=http%3A%2F%2Fwww.gmarket.co.kr%2F&member_type=mem&member_yn=Y");
			aPost.AddItem("login_id", id);
			aPost.AddItem("passwd", password);
			aPost.AddRawItems("&buyer_nm=&buyer_tel_no1=&buyer_tel_no2=&buyer_tel_no3=&image1.x=16&image1.y=15");
			TheWebAgent.ThePostHandler = aPost;

			string anHtml = TheWebAgent.SendRequestAndReadAllHtml();
			// Login only counts as successful if the response contains this redirect link.
			// Anything else is reported as a bad id or password.
			if (!anHtml.Contains("www.gmarket.co.kr/challenge/neo_member/Name_Verification.asp?URL=http://www.gmarket.co.kr/"))
			{
				throw new Exception("ID나 비밀 번호를 확인하십시오.");
			}

			TheWebAgent.GoToNext("http://www.gmarket.co.kr/challenge/neo_gms/gms_link_menu.asp");
			StringPost aPost2 = new StringPost();
			aPost2.AddRawItems("menu=MSG_SEND&txt_gms_remain=%C1%B6%C8%B8%C1%DF&txt_gms_remain_gun=&txt_gms_stamp=%C1%B6%C8%B8%C1%DF&txt_gms_stamp_gun=&txt_gms_mile=%C1%B6%C8%B8%C1%DF&txt_gms_mile_gun=");
			TheWebAgent.ThePostHandler = aPost2;
			anHtml = TheWebAgent.SendRequestAndReadAllHtml();

			// Reads the forms in the menu response. The first form's input elements are posted
			// unchanged to the index page, carrying its hidden values into the next step.
			HtmlFormParser aParser = new HtmlFormParser();
			aParser.TolerateStupidity = true;
			aParser.Parse(ref anHtml);

			TheWebAgent.GoToNext("http://gms.gmarket.co.kr/index.php");
			StringPost aPost3 = new StringPost();
			aPost3.AddItemRange(aParser[0].InputElements);
			TheWebAgent.ThePostHandler = aPost3;
			TheWebAgent.SendRequestAndReadAllHtml();
		}

		/// <summary>
		/// The response must split on '|' into exactly five non-empty fields. For "120|a|b|c|name",
		/// Max is 120 and UserName is "name". Used is always 0.
		/// </summary>
		public AccountStatistics GetStatus()
		{
			TheWebAgent.GoToNext("http://www.gmarket.co.kr/challenge/neo_gms/gms_get_remain.asp");
			string aHTML = TheWebAgent.SendRequestAndReadAllHtml();
			string[] aSubStrings = aHTML.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
			if (aSubStrings.Length != 5)
			{
				throw new UnexpectedServerResponseException("http://www.gmarket.co.kr/challenge/neo_gms/gms_get_remain.asp");
			}

			AccountStatistics aStat = new AccountStatistics();
			aStat.ServerType = AccountStatisticsType.GMarket;
			aStat.UserName = aSubStrings[4];
			aStat.Used = 0;
			try
			{
				aStat.Max = int.Parse(aSubStrings[0]);
			}
			catch (Exception anException)
			{
				// Parse failures are rethrown with the page address so the caller can tell which
				// response was malformed.
				throw new UnexpectedServerResponseException(anException.Message, "http://www.gmarket.co.kr/challenge/neo_gms/gms_get_remain.asp");
			}

			return aStat;
		}

		/// <summary>
		/// Sends one POST per page of the package, always addressed to only the first recipient.
		/// </summary>
		public void Send(SMS package)
		{
			foreach (string aPage in package.Pages)
			{
				TheWebAgent.GoToNext("http://gms.gmarket.co.kr/message/msg/msg_simple_act.php");
				StringPost aPost = new StringPost(TheKoreanEncoding);
				aPost.AddItem("sendchk", "Y");
				aPost.AddItem("real_receiver", "I|" + package.Recipients[0] + "|1|입력||*|");
				aPost.AddItem("msgReturnUrl", "/message/msg/msg_simple_send.php&ressend=&msgGun=1");
				aPost.AddItem("chkReserve", "N");
				aPost.AddItem("msg_length", "short");
				aPost.AddItem("message", aPage);
				// The length sent is the EUC-KR byte count, not the character count. For example,
				// "안녕" is 2 characters but 4 bytes.
				aPost.AddItem("msgLen", TheKoreanEncoding.GetByteCount(aPage));
				aPost.AddItem("msgLen2", BytesPerPage);
				aPost.AddItem("receiver", "I|" + package.Recipients[0] + "|1|입력|");
				aPost.AddItem("callback", package.MyNumber);
				TheWebAgent.ThePostHandler = aPost;
				TheWebAgent.SendRequestAndReadAllHtml();
			}
		}
	}
}
