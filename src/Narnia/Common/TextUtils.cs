/*
 * Helpers for parameterised SQL fragments. AppendCondSql uses FetchParamNames to find the
 * @-prefixed names in an optional fragment, and FetchParamNames uses IsIdentityChar to tell where
 * each name ends. AppendCondSql then registers the given values on the DbHelper, so the returned
 * fragment can be appended to a larger query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Web.Security;
using System.Web.UI;

using Carpa.Web.Script;

namespace Narnia.Common
{
	public class TextUtils
	{
		public static string AppendCondSql(DbHelper dbHelper, bool enabled, string sql, params object[] paramValues)
		{
			// Returning an empty string when disabled lets callers concatenate the result
			// unconditionally, and no parameters are added in that case.
			if (!enabled)
				return string.Empty;

			// Append param to DbHelper
			string[] paramNames = FetchParamNames(sql);
			// Values pair by index with the distinct names that FetchParamNames returns, so a name
			// repeated in sql takes only one value.
			for(int i=0; i<paramValues.Length; i++)
				dbHelper.AddParameter(paramNames[i], paramValues[i]);

            return sql;
		}

        public static string[] FetchParamNames(string str)
        {
            Dictionary<string, object> paramNames = new Dictionary<string, object>();
            StringBuilder paramNameBuilder = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // Every '@' is kept and starts or extends a name, so "a=@x or b=@y_1" yields "@x"
                // and "@y_1". Names keep their '@' prefix, and duplicates collapse into one
                // dictionary key.
                if (c == '@')
                {
                    paramNameBuilder.Append(c);
                    continue;
                }

                if (paramNameBuilder.Length <= 0) continue;

                if (IsIdentityChar(c))
                    paramNameBuilder.Append(c);
                else
                {
                    paramNames[paramNameBuilder.ToString()] = null;
                    paramNameBuilder.Length = 0;
                }
            }

            if (paramNameBuilder.Length > 0)
            {
                // Append the last param name
                paramNames[paramNameBuilder.ToString()] = null;
            }

            string[] names = new string[paramNames.Count];
            paramNames.Keys.CopyTo(names, 0);
            return names;
        }


        public static bool IsIdentityChar(char c)
        {
            if (Char.IsLetterOrDigit(c))
            {
                return true;
            }
            else if (c == '_')
            {
                return true;
            }

            return false;
        }
	}
}
