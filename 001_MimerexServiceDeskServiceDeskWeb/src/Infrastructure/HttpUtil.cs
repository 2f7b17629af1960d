/*
 * Builds the filename part of a download header, with the encoding chosen by browser. IE 7 and 8
 * get a plain percent-escaped name, and Android user agents get a quoted name with unsupported
 * characters replaced. Every other browser gets the filename*=UTF-8'' form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
	public static class HttpUtil
	{
	/// <summary>
	/// Only key membership is used, so the dictionary acts as a set of allowed characters.
	/// </summary>
	private static readonly Dictionary<char, char> AndroidAllowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ._-+,@£$€!½§~'=()[]{}0123456789".ToDictionary(c => c, c => c);

	public static string HttpHeaderFilename(string source, HttpRequestBase request)
		{
			if (String.IsNullOrEmpty(source))
				return source;
			
			string result = null;
			if (request.Browser.Browser == "IE" && (request.Browser.Version == "7.0" || request.Browser.Version == "8.0"))
			{
				//This is quirk of old IE
				result = "filename=" + Uri.EscapeDataString(source);
			}
			else if (request.UserAgent != null && request.UserAgent.ToLowerInvariant().Contains("android"))
			{
				result = $"filename=\"{MakeAndroidSafeFileName(source)}\"";
			}
			else
			{
				result = "filename*=UTF-8''" + Uri.EscapeDataString(source);
			}
			return result;
		}

		private static string MakeAndroidSafeFileName(string fileName)
		{
			var chars = fileName.ToCharArray();
			// Every character outside the allowed set becomes '_', so "résumé 1.pdf" becomes
			// "r_sum__1.pdf".
			for (int i = 0; i < chars.Length; i++)
			{
				if (!AndroidAllowedChars.ContainsKey(chars[i]))
				{
					chars[i] = '_';
				}
			}
			return new string(chars);
		}
	}
}
