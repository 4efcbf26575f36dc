/*
 * Exception whose message names the URL that answered unexpectedly, followed by an optional
 * detail.
 */
using System;

namespace SolvaVo.App.FreeSMS
{
	class UnexpectedServerResponseException : Exception
	{
		public UnexpectedServerResponseException(string url)
			: this("", url)
		{
		}

		public UnexpectedServerResponseException(string message, string url)
			: base(url + " 의 응답이 예상과 다릅니다. " + message)
		{
		}
	}
}
