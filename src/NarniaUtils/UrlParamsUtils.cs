/*
 * Splits a parameter string on '&', skipping empty parts, and URL-decodes each name and value into
 * a dictionary; null input gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace NarniaUtils
{
    /// <summary>
    /// 解析 "name=value&amp;name=value" 形式的参数串
    /// </summary>
    public static class UrlParamsUtils
    {
        public static Dictionary<string, string> ParseCustomUrlParams(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string pair in (text ?? string.Empty).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // A part without '=' gets an empty value. The split is at the first '=', so
                // "a=b=c" gives "b=c", and a repeated name keeps its last value, so "a=1&a=2"
                // gives 2.
                if (eq < 0) result[HttpUtility.UrlDecode(pair)] = string.Empty;
                else result[HttpUtility.UrlDecode(pair.Substring(0, eq))] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }
    }
}
