// Stands in for the G마켓 servers (www and gms.gmarket.co.kr) and smszone.hanafos.com, which can't be reached
// here: an HTTP proxy on 127.0.0.1 answering the pages GMarket.cs asks for, with sessions and messages in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace GMarketServer
{
	public class Server
	{
		class Account
		{
			public string Password;
			public string Name;
			public int Remaining;
		}

		class Message
		{
			public Account From;
			public string Recipient;
			public string Text;
			public DateTime Sent;
			public bool Succeeded;
		}

		static Encoding TheKoreanEncoding;
		static X509Certificate2 TheCertificate;
		static Dictionary<string, Account> TheAccounts = new Dictionary<string, Account>();
		// Session cookies under their host, and the one-time keys that move a session to gms.
		static Dictionary<string, Account> TheSessions = new Dictionary<string, Account>();
		static List<Message> TheMessages = new List<Message>();

		static void Main(string[] args)
		{
			Listen(int.Parse(args[0]), args[1..]);
			Console.WriteLine("ready");
			Thread.Sleep(Timeout.Infinite);
		}

		// Listens on 127.0.0.1:port, a free port when 0, and returns the port.
		public static int Listen(int port, params string[] accounts)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			TheKoreanEncoding = Encoding.GetEncoding("EUC-KR");
			TheCertificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "gmarket.pfx"), "");
			foreach (string anAccount in accounts)
			{
				string[] aFields = anAccount.Split(':');
				TheAccounts[aFields[0]] = new Account { Password = aFields[1], Name = aFields[2], Remaining = int.Parse(aFields[3]) };
			}
			TcpListener aListener = new TcpListener(IPAddress.Loopback, port);
			aListener.Start();
			new Thread(() =>
			{
				while (true)
				{
					using (TcpClient aClient = aListener.AcceptTcpClient())
					{
						try
						{
							Serve(aClient.GetStream(), "");
						}
						catch (Exception anException)
						{
							Console.WriteLine(anException.Message);
						}
					}
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)aListener.LocalEndpoint).Port;
		}

		// Serves one request; origin is "" for a proxy request, else the CONNECT target's address.
		static void Serve(Stream stream, string origin)
		{
			string aHead = "";
			while (!aHead.EndsWith("\r\n\r\n"))
			{
				int aByte = stream.ReadByte();
				if (aByte < 0)
					throw new IOException("연결이 끊겼습니다.");
				aHead += (char)aByte;
			}
			string[] aRequestLine = aHead.Split(' ');
			if (aRequestLine[0] == "CONNECT")
			{
				stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
				SslStream aTls = new SslStream(stream);
				aTls.AuthenticateAsServer(TheCertificate);
				Serve(aTls, "https://" + aRequestLine[1]);
				return;
			}
			Uri anAddress = new Uri(origin + aRequestLine[1]);
			Match aLength = Regex.Match(aHead, "^Content-Length: *(\\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			byte[] aBody = new byte[aLength.Success ? int.Parse(aLength.Groups[1].Value) : 0];
			stream.ReadExactly(aBody);
			NameValueCollection aForm = HttpUtility.ParseQueryString(Encoding.ASCII.GetString(aBody), TheKoreanEncoding);
			Account anAccount;
			TheSessions.TryGetValue(anAddress.Host + Regex.Match(aHead, "^Cookie:.*\\bSID=(\\w+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value, out anAccount);

			string aCookie = null;
			string aPage = Answer(anAddress.Host + anAddress.AbsolutePath, aForm, anAccount, ref aCookie);
			byte[] aPageBytes = TheKoreanEncoding.GetBytes(aPage);
			stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=euc-kr\r\nContent-Length: " + aPageBytes.Length
				+ "\r\nConnection: close\r\n" + (aCookie == null ? "" : "Set-Cookie: SID=" + aCookie + "; path=/\r\n") + "\r\n"));
			stream.Write(aPageBytes);
		}

		static string Answer(string place, NameValueCollection form, Account account, ref string cookie)
		{
			Account anOwner;
			if (place == "www.gmarket.co.kr/challenge/login.asp")
			{
				if (!TheAccounts.TryGetValue(form["login_id"] ?? "", out anOwner) || anOwner.Password != form["passwd"])
					return "ID나 비밀 번호가 틀렸습니다.";
				cookie = NewSession("www.gmarket.co.kr", anOwner);
				return "<a href=\"http://www.gmarket.co.kr/challenge/neo_member/Name_Verification.asp?URL=http://www.gmarket.co.kr/\">실명 확인</a>";
			}
			if (place == "gms.gmarket.co.kr/index.php" && TheSessions.Remove("key" + form["key"], out anOwner))
			{
				cookie = NewSession("gms.gmarket.co.kr", anOwner);
				return "메시지 센터";
			}
			if (place == "smszone.hanafos.com/MyPage/SMS_List_Details2_pop.asp")
			{
				// No session here: the failed messages of every account.
				string aList = "";
				foreach (Message aMessage in TheMessages)
				{
					if (!aMessage.Succeeded)
						aList += "<textarea wrap=\"hard\">" + WebUtility.HtmlEncode(aMessage.Text) + "</textarea><input type=\"checkbox\" name=\"c\">" + WebUtility.HtmlEncode(aMessage.Recipient) + "<br>";
				}
				return aList;
			}
			if (account == null)
				return "로그인이 필요합니다.";
			if (place == "www.gmarket.co.kr/challenge/neo_gms/gms_link_menu.asp")
				return "<form method=\"post\" action=\"http://gms.gmarket.co.kr/index.php\"><input type=\"hidden\" name=\"key\" value=\"" + NewSession("key", account) + "\">";
			if (place == "www.gmarket.co.kr/challenge/neo_gms/gms_get_remain.asp")
				return account.Remaining + "|0|0|0|" + account.Name;
			if (place == "gms.gmarket.co.kr/message/msg/msg_simple_act.php")
			{
				Message aMessage = new Message { From = account, Recipient = form["receiver"].Split('|')[1], Text = form["message"], Sent = DateTime.Now };
				aMessage.Succeeded = Regex.IsMatch(aMessage.Recipient, "^01\\d{8,9}$") && TheKoreanEncoding.GetByteCount(aMessage.Text) <= int.Parse(form["msgLen2"]) && account.Remaining > 0;
				TheMessages.Add(aMessage);
				if (!aMessage.Succeeded)
					return "전송에 실패했습니다.";
				account.Remaining--;
				return "전송되었습니다.";
			}
			if (place == "gms.gmarket.co.kr/resultbox/sendbox/msg_sendbox.php")
			{
				string aRows = "";
				foreach (Message aMessage in TheMessages)
				{
					if (aMessage.From == account)
						aRows += String.Format("<tr><td><a href=\"javascript:SendBoxDetailLink({0})\">{1}</a></td><td><a href=\"javascript:SendBoxDetailLink({0})\">{2}</a></td><td align=\"center\">1</td><td align=\"center\">{3}</td><td align=\"center\">{4}</td><td align=\"center\">-</td><td class=\"date\">{5}</td></tr>",
							TheMessages.IndexOf(aMessage), WebUtility.HtmlEncode(aMessage.Recipient), WebUtility.HtmlEncode(aMessage.Text), aMessage.Succeeded ? "1" : "-", aMessage.Succeeded ? "-" : "1", aMessage.Sent.ToString(new CultureInfo("ko-KR")));
				}
				return "<table>" + aRows + "</table>";
			}
			return "페이지가 없습니다.";
		}

		static string NewSession(string place, Account account)
		{
			string aToken = Guid.NewGuid().ToString("N");
			TheSessions[place + aToken] = account;
			return aToken;
		}
	}
}
