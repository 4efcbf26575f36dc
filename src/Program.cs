/*
 * Runs one command line against a GMarket provider: it drops an optional leading -proxy URL pair,
 * checks the command and its argument count, logs in, then runs status, send or history. Usage
 * errors and any exception return 1, after printing the usage line or the exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SolvaVo.App.FreeSMS
{
	class Program
	{
		static int Main(string[] args)
		{
			// Encoding.GetEncoding("EUC-KR") in CutPages throws on .NET Core unless code-page
			// encodings are registered first.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			ISMSProvider aProvider = new GMarket();
			List<string> anArguments = new List<string>(args);
			if (anArguments.Count > 1 && anArguments[0] == "-proxy")
			{
				aProvider.TheProxy = new WebProxy(anArguments[1]);
				anArguments.RemoveRange(0, 2);
			}
			string aCommand = anArguments.Count > 2 ? anArguments[2] : "";
			// After the proxy pair, send needs exactly 6 arguments and the other commands exactly
			// 3; an unknown command fails even with the right count.
			if (anArguments.Count != (aCommand == "send" ? 6 : 3) || (aCommand != "send" && aCommand != "status" && aCommand != "history"))
			{
				Console.WriteLine("사용법: FreeSMS [-proxy URL] ID PASSWORD status | history | send CALLBACK RECIPIENT MESSAGE");
				return 1;
			}

			try
			{
				aProvider.Login(anArguments[0], anArguments[1]);
				if (aCommand == "status")
				{
					AccountStatistics aStat = aProvider.GetStatus();
					Console.WriteLine("{0} {1}: 남은 건수 {2}", aProvider.Name, aStat.UserName, aStat.Max);
				}
				else if (aCommand == "send")
				{
					SMS anSMS = new SMS();
					anSMS.Recipients = new string[] { anArguments[4] };
					anSMS.MyNumber = anArguments[3];
					anSMS.Pages = CutPages(anArguments[5], aProvider.BytesPerPage);
					aProvider.Send(anSMS);
					Console.WriteLine("{0}쪽을 보냈습니다.", anSMS.Pages.Length);
				}
				else
				{
					foreach (SentHistory aHistory in aProvider.GetHistories())
						Console.WriteLine("{0}\t{1}\t{2}\t{3}", aHistory.Sent, aHistory.Recipients[0], aHistory.Status, aHistory.Message);
				}
			}
			catch (Exception anException)
			{
				Console.WriteLine(anException.Message);
				return 1;
			}
			return 0;
		}

		// Cuts a message into pages of at most bytesPerPage EUC-KR bytes, never inside a character.
		internal static string[] CutPages(string message, int bytesPerPage)
		{
			Encoding aKoreanEncoding = Encoding.GetEncoding("EUC-KR");
			List<string> aPages = new List<string>();
			string aPage = "";
			foreach (char aChar in message)
			{
				// Example with 80 bytes: 'a' and 39 '가' make 79 bytes, and the 40th '가' would make
				// 81, so it opens page 2, which ends with 11 '가' (22 bytes); an empty message
				// still yields one empty page.
				if (aKoreanEncoding.GetByteCount(aPage + aChar) > bytesPerPage)
				{
					aPages.Add(aPage);
					aPage = "";
				}
				aPage += aChar;
			}
			aPages.Add(aPage);
			return aPages.ToArray();
		}
	}
}
