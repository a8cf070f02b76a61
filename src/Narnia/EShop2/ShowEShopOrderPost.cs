/*
 * Shows the posting records of shop orders, with filters for date range, employee and buyer
 * account. Initialize fills size hints, a default seven-day range, shop and employee lists each
 * headed by an all entry with id 0, and a pager source. The pager source builds the post query in
 * DoPrepare. After each page is selected, AfterSelect attaches to every post the send bills and
 * refunds posted under it.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using System.Data;
using System.Data.Common;

namespace Narnia.EShop2
{
    public class ShowEShopOrderPost : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // Height is half the client height less 50, and width is the client width less 5, with
            // 555 and 984 passed to the helpers.
            Context["clientheight"] = Context.GetClientHeight(555)/2 - 50;
            Context["clientwidth"] = Context.GetClientWidth(984) - 5;
            Context["begin"] = System.DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            Context["end"] = System.DateTime.Now.ToString("yyyy-MM-dd");
            Context["shopList"] = GetEShopList();
            Context["etypeList"] = GetETypeList();
            Context["pagersource"] = new ShowEShopOrderPostPagerSource(AppUtils.ConnectionString,new ShowEShopOrderPostParams());
        }

        public IHashObjectList GetETypeList()
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList etypeList = DbHelper.Select("SELECT id,fullname FROM employee WHERE profileid=@profileid AND deleted=0 AND isStop=0");
            // The all entry has id 0, which the pager treats as no employee filter.
            HashObject empty = new HashObject();
            empty["id"] = 0;
            empty["fullname"] = "全部";
            etypeList.Insert(0, empty);
            return etypeList;
        }

        public IHashObjectList GetEShopList()
        {
            string sql = "select id,fullname from eshop where profileid=@profileid and deleted=0";
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList eshopList = DbHelper.Select(sql);
            HashObject empty = new HashObject();
            empty["id"] = 0;
            empty["fullname"] = "全部";
            eshopList.Insert(0, empty);
            return eshopList;
        }

        /// <summary>
        /// Holds the filter values kept by the pager source; the constructor's defaults match the
        /// date range shown by Initialize, with no employee and no account filter.
        /// </summary>
        [Serializable]
        public class ShowEShopOrderPostParams
        {
            public string begin;
            public string end;
            public ulong empId;
            public string customerShopAccount;
            public ShowEShopOrderPostParams()
            {
                begin = System.DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
                end = System.DateTime.Now.ToString("yyyy-MM-dd");
                empId = 0;
                customerShopAccount = string.Empty;
            }
        }
        
        [Serializable]
        public class ShowEShopOrderPostPagerSource : SqlPagerDataSource<ShowEShopOrderPostParams>, ISqlPagerDataAfterSelect
        {
            public ShowEShopOrderPostPagerSource(string connectionString, ShowEShopOrderPostParams param)
                : base(connectionString)
            {
                this.queryParams = param;
            }

            /// <summary>
            /// Doubles backslashes and single quotes so a value can sit inside a quoted SQL
            /// literal; for example, a'b becomes a''b. Null is returned unchanged.
            /// </summary>
            private static string EscapeSqlText(string value)
            {
                if (value == null)
                    return null;
                return value.Replace("\\", "\\\\").Replace("'", "''");
            }

            /// <summary>
            /// Dates are inserted as escaped, quoted literals, empId is added only when not 0, and
            /// the profile id is added as a number. The default order of newest post date first is
            /// appended only when the pager gives no order clause.
            /// </summary>
            protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
            {
                pagerParams.OrderClause = GetOrderClause();
                string sql = string.Format(@"SELECT post.date,
                                                -- post.eshopid,
                                                post.etypeid,post.id,post.profileid,post.summary,
                                                (CASE WHEN post.type=0 THEN '手动' ELSE '自动' END) AS typename,
                                                -- shop.fullname AS eshopname,
                                                IFNULL(emp.fullname,'') AS efullname FROM eshoporder_post post  
                                                -- LEFT JOIN eshop shop ON shop.profileid=post.profileid AND shop.id=post.eshopid
                                                LEFT join employee emp ON emp.id=post.etypeid AND emp.profileid=post.profileid
                                                WHERE post.date BETWEEN '{0}' AND '{1}' ", EscapeSqlText(queryParams.begin), EscapeSqlText(queryParams.end));
                if (queryParams.empId != 0)
                    sql += string.Format("AND post.etypeid={0} ", queryParams.empId);
                sql += string.Format("AND post.profileid={0}", AppUtils.GetProfileId());
                if (pagerParams.OrderClause.Length == 0)
                {
                    sql += " order by post.date desc";
                }
                pagerParams.SelectClause = sql;
            }

            /// <summary>
            /// Runs one extra query per post row. It returns send bills with that postid, plus
            /// refunds with that postid whose total and mallfee are negated so they offset the
            /// sends; a refund total of 30 shows as -30. The refund half takes customerShopAccount
            /// from the send bill it came from.
            /// </summary>
            public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
            {
                if (list == null) return;
                ulong profileId = AppUtils.GetProfileId();
                ulong id;
                foreach (IHashObject item in list)
                {
                    id = item.GetValue<ulong>("id");
                    dbHelper.AddParameter("@id", id);
                    dbHelper.AddParameter("@profileid", profileId);
                    string sql = @"SELECT send.createTime AS DATE,tradeId,send.summary,customerShopAccount,send.total,shop.fullname AS eshopname ,send.customerFreightFee,send.mallfee FROM dlyndx_eshoporder_send send 
                                    LEFT JOIN eshop shop ON shop.id=send.eshopId AND shop.profileid=send.profileid
                                    WHERE send.postid=@id AND send.profileid=@profileid {0}
                                    UNION ALL
                                    SELECT ref.date,'' as tradeId,ref.summary,send.customerShopAccount,-ref.total,shop.fullname AS eshopname,0 AS customerFreightFee,-ref.mallfee FROM dlyndx_eshoporder_refund ref
                                    LEFT JOIN eshop shop ON shop.id=ref.eshopId AND ref.profileid=shop.profileid
                                    LEFT JOIN dlyndx_eshoporder_send send ON send.Vchcode=ref.srcSendVchcode AND send.profileid=ref.profileid
                                    WHERE ref.postid=@id AND ref.profileid=@profileid {1}";
                    // With an account filter, both halves match send.customerShopAccount against
                    // the text wrapped in %, so abc matches any account containing abc. Refunds
                    // with no linked send then drop out, because their compared value is NULL.
                    if(!string.IsNullOrEmpty(queryParams.customerShopAccount))
                    {
                        dbHelper.AddParameter("@account", "%" + queryParams.customerShopAccount + "%");
                        sql = string.Format(sql, "AND send.customerShopAccount like @account", " AND send.customerShopAccount  like @account");
                    }
                    else
                    {
                        sql = string.Format(sql, "", "");
                    }
                    item["details"] = dbHelper.Select(sql);
                }
            }

          
        }
    }
}
