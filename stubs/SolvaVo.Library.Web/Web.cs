// Stands in for the maker's web library SolvaVo.Library.Web, which can't be had:
// only what GMarket.cs calls, on HttpClient.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SolvaVo.Library.Web
{
	public class SWebAgent
	{
		Encoding TheEncoding;
		CookieContainer TheCookies = new CookieContainer();
		string TheUrl;
		string TheReferer;
		public WebProxy TheProxy;
		public StringPost ThePostHandler;

		public SWebAgent(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		public void GoToNext(string url)
		{
			TheReferer = TheUrl;
			TheUrl = url;
			ThePostHandler = null;
		}

		public string SendRequestAndReadAllHtml()
		{
			HttpClientHandler aHandler = new HttpClientHandler();
			aHandler.CookieContainer = TheCookies;
			aHandler.Proxy = TheProxy;
			aHandler.UseProxy = TheProxy != null;
			using (HttpClient aClient = new HttpClient(aHandler))
			{
				HttpRequestMessage aRequest = new HttpRequestMessage(ThePostHandler == null ? HttpMethod.Get : HttpMethod.Post, TheUrl);
				if (TheReferer != null)
					aRequest.Headers.Referrer = new Uri(TheReferer);
				if (ThePostHandler != null)
					aRequest.Content = new StringContent(ThePostHandler.ToString(), Encoding.ASCII, "application/x-www-form-urlencoded");
				return TheEncoding.GetString(aClient.Send(aRequest).Content.ReadAsByteArrayAsync().Result);
			}
		}
	}

	public class StringPost
	{
		Encoding TheEncoding;
		StringBuilder TheText = new StringBuilder();

		public StringPost()
			: this(Encoding.UTF8)
		{
		}

		public StringPost(Encoding encoding)
		{
			TheEncoding = encoding;
		}

		public void AddItem(string name, string value)
		{
			if (TheText.Length > 0)
				TheText.Append('&');
			TheText.Append(name + "=" + HttpUtility.UrlEncode(value, TheEncoding));
		}

		public void AddItem(string name, int value)
		{
			AddItem(name, value.ToString());
		}

		public void AddRawItems(string text)
		{
			TheText.Append(text);
		}

		public void AddItemRange(NameValueCollection inputs)
		{
			foreach (string aName in inputs)
				AddItem(aName, inputs[aName]);
		}

		public override string ToString()
		{
			return TheText.ToString();
		}
	}

	public class HtmlForm
	{
		public NameValueCollection InputElements = new NameValueCollection();
	}

	public class HtmlFormParser
	{
		List<HtmlForm> TheForms = new List<HtmlForm>();
		// When true, a form that is never closed runs to the end of the page.
		public bool TolerateStupidity;

		public HtmlForm this[int index]
		{
			get { return TheForms[index]; }
		}

		public void Parse(ref string html)
		{
			TheForms.Clear();
			foreach (Match aForm in Regex.Matches(html, "<form[^>]*>(.*?)(</form>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase))
			{
				if (aForm.Groups[2].Length == 0 && !TolerateStupidity)
					continue;
				HtmlForm anEntry = new HtmlForm();
				foreach (Match anInput in Regex.Matches(aForm.Groups[1].Value, "<input[^>]*>", RegexOptions.IgnoreCase))
					anEntry.InputElements.Add(Attribute(anInput.Value, "name"), Attribute(anInput.Value, "value"));
				TheForms.Add(anEntry);
			}
		}

		static string Attribute(string tag, string name)
		{
			Match aMatch = Regex.Match(tag, "\\s" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]*))", RegexOptions.IgnoreCase);
			return WebUtility.HtmlDecode(aMatch.Groups[1].Value + aMatch.Groups[2].Value + aMatch.Groups[3].Value);
		}
	}
}
