/*
 * Reads and writes per-profile settings kept as string name/value rows in the sysdata table, and
 * exposes each one as a typed property with a default for when no row exists. Getters go through
 * GetSysData<T>, which fetches the stored text and converts it. Setters turn values into text and
 * call SetSysData, which updates the row and inserts one when nothing was updated. Every query is
 * filtered by AppUtils.GetProfileId(). The DbHelper is either created by the parameterless
 * constructor or supplied by the caller.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Common
{
	public class SysData : IDisposable
	{
		private DbHelper dbHelper;
		/// <summary>
		/// True only when the parameterless constructor created the helper, so Dispose closes only
		/// a helper this object owns and never one a caller passed in.
		/// </summary>
		private bool createDbHelper;

		public SysData()
		{
			createDbHelper = true;
			dbHelper = AppUtils.CreateDbHelper();
		}

		public SysData(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
			createDbHelper = false;
		}

		public void Dispose()
		{
			if (createDbHelper)
				dbHelper.Dispose();
		}

		public BalanceMode BalanceMode
		{
			get
			{
				// The enum is stored as its integer text; the default "0" yields the member whose
				// value is 0 through the enum branch of GetSysData<T>.
				return GetSysData<BalanceMode>("balanceMode", "0");
			}
			set
			{
				SetSysData("balanceMode", ((int)value).ToString());
			}
		}

		public bool IniOver
		{
			get
			{
				return GetSysData<string>("iniover", "0") == "1";
			}
		}

		public DateTime IniOverDate
		{
			get
			{
				// The default is formatted with the current culture's short date and parsed back
				// by Convert.ChangeType, so both directions use the same culture.
				return GetSysData<DateTime>("inioverdate", DateTime.MinValue.ToShortDateString());
			}
		}

		/// <summary>
		/// 订单下载界面记忆默认日期
		/// </summary>
		public QueryDateSettings QueryDate
		{
			get
			{
				QueryDateSettings qds = new QueryDateSettings();
				qds.AutoSave = (GetSysData<string>("autosavedate", "0")) == "1";
				// With AutoSave off, stored dates are ignored and a rolling range is returned,
				// e.g. BeginDate is today minus 7 days and EndDate is today.
				if (qds.AutoSave)
				{
					qds.BeginDate = GetSysData<DateTime>("saveBeginDate", "2010-01-01");
					qds.EndDate = GetSysData<DateTime>("saveEndDate", "2010-01-01");
				}
				else
				{
					qds.BeginDate = DateTime.Today.AddDays(-7);
					qds.EndDate = DateTime.Today;
				}
				return qds;
			}
			set
			{
				// ConvertToStr stores true as "1" and false as "0", which matches the == "1" test
				// in the getter.
				SetSysData("autosavedate", ConvertToStr(value.AutoSave));
				SetSysData("saveBeginDate", value.BeginDate.ToShortDateString());
				SetSysData("saveEndDate", value.EndDate.ToShortDateString());
			}
		}

		public int Period
		{
			get
			{
				return GetSysData<int>("period", "1");
			}
		}

		public DateTime Period_StartDate
		{
			get
			{
				return GetSysData<DateTime>("period_startdate", "2004-01-01");
			}
		}

		public DateTime Period_EndDate
		{
			get
			{
				return GetSysData<DateTime>("period_enddate", "2004-01-01");
			}
		}

		public string EmailAccount
		{
			get
			{
				return GetSysData<string>("emailaccount", "");
			}
		}

		public string EmailPassword
		{
			get
			{
				return GetSysData<string>("emailpassword", "");
			}
		}

		public string EmailSmtp
		{
			get
			{
				return GetSysData<string>("emailsmtp", "");
			}
		}

		public int EmailPort
		{
			get
			{
				return GetSysData<int>("emailport", "25");
			}
		}

		public bool EmailSSL
		{
			get
			{
				return GetSysData<string>("ssl", "0") == "1";
			}
		}

		public string CorpFullName
		{
			get
			{
				return GetSysData<string>("corpfullname", "");
			}
		}

		/// <summary>
		/// 定价尺平台配置
		/// </summary>
		public string PriceCreatorConfig
		{
			get
			{
				return GetSysData<string>("PriceCreatorConfig", "");
			}
			set
			{
				SetSysData("PriceCreatorConfig", value);
			}
		}

        /// <summary>
        /// 价格跟踪平台配置
        /// </summary>
        public string PriceTrackCreatorConfig
        {
            get
            {
                return GetSysData<string>("PriceTrackCreatorConfig", "");
            }
            set
            {
                SetSysData("PriceTrackCreatorConfig", value);
            }
        }


		/// <summary>
		/// A bool becomes "1" or "0" so that getters can compare against "1"; any other value uses
		/// its ToString text.
		/// </summary>
		private static string ConvertToStr(object value)
		{
			if (value is bool)
			{
				if ((bool)value)
					return "1";
				else
					return "0";
			}
			else
				return value.ToString();
		}

		/// <summary>
		/// Convert.ChangeType cannot turn a string into an enum, so enums are parsed with
		/// Convert.ToInt32 and then cast; other types use ChangeType, e.g. "25" with T = int gives
		/// 25, and text that does not parse throws.
		/// </summary>
		private T GetSysData<T>(string subName, string defaultValue)
		{
			object obj = GetSysData(subName, defaultValue);

			if (typeof(T).IsEnum)
			{
				obj = Convert.ToInt32(obj);
				return (T)obj;
			}
			else
				return (T)Convert.ChangeType(obj, typeof(T));
		}

		/// <summary>
		/// Returns the subvalue of the first matching row for this profile, or defaultValue
		/// unchanged when there is no row.
		/// </summary>
		private string GetSysData(string subName, string defaultValue)
		{
			string sql = @"select subvalue from sysdata 
                             where subname =@subname and profileid = @profileid";

			dbHelper.AddParameter("@subname", subName);
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

			IHashObject item = dbHelper.SelectFirstRow(sql);
			if (item == null)
				return defaultValue;
			else
				return (string)item["subvalue"];
		}


		private void SetSysData(string subName, string subValue)
		{
			ulong profileId = AppUtils.GetProfileId();

			dbHelper.AddParameter("@subname", subName);
			dbHelper.AddParameter("@profileid", profileId);
			dbHelper.AddParameter("@subValue", subValue);

			// A result of 0 rows means the setting does not exist yet for this profile, so a row
			// is inserted instead; the parameters are added again before the insert runs.
			int updatedRows = dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@subvalue where subname =@subname and profileid=@profileid ");
            if (updatedRows == 0)
            {
                dbHelper.AddParameter("@subname", subName);
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.AddParameter("@subValue", subValue);
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname, subvalue, profileid) values (@subname, @subvalue, @profileid)");
            }
		}
	}


	/// <summary>
	/// Holder filled and read by SysData.QueryDate; BeginDate and EndDate come from storage only
	/// when AutoSave is true.
	/// </summary>
	public class QueryDateSettings
	{
		/// <summary>
		/// 自动保存
		/// </summary>
		public bool AutoSave;
		public DateTime BeginDate;
		public DateTime EndDate;
	}
}
