/*
 * Loads Taobao's logistics company list once and keeps it in a static DataTable for the whole
 * site. The first read of RegMailNo calls the Taobao API, using the gateway, app key and secret
 * from appSettings. Later reads return the stored table without a call.
 */
using System.Configuration;
using System.Data;
using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;

namespace Narnia
{
    /// <summary>
    /// 站点全局数据
    /// </summary>
    public static class Global
    {
        private static DataTable regMailNo;

        /// <summary>
        /// 淘宝物流公司的运单号规则（name, reg_mail_no），首次使用时从淘宝取得
        /// </summary>
        public static DataTable RegMailNo
        {
            get
            {
                // Once set, the table is never refreshed; an empty table also counts as loaded.
                if (regMailNo != null) return regMailNo;
                TopJsonRestClient client = new TopJsonRestClient(ConfigurationManager.AppSettings["taobaoGetWay"],
                    ConfigurationManager.AppSettings["taobaoAppkey"], ConfigurationManager.AppSettings["taobaoAppSecret"]);
                LogisticsCompaniesGetRequest request = new LogisticsCompaniesGetRequest();
                request.Fields = "name,reg_mail_no";
                DataTable dt = new DataTable("reg");
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("reg_mail_no", typeof(string));
                PageList<LogisticsCompany> companies = client.GetLogisticsCompanies(request);
                if (companies.Content != null)
                {
                    foreach (LogisticsCompany c in companies.Content)
                    {
                        // Names are stored in lower case, so a lookup must lower-case its key.
                        // Companies without a name are skipped.
                        if (!string.IsNullOrEmpty(c.Name)) dt.Rows.Add(c.Name.ToLower(), c.RegMailNo);
                    }
                }
                regMailNo = dt;
                return regMailNo;
            }
        }
    }
}
