/*
 * Supplies paged rows for an atype list. ATypeListParams carries parid, and on each page query the
 * pager source passes it with the current profile id to ATypeListHelper.QueryATypeList.
 */
using System;
using Carpa.Web.Common;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;
using DataHandler;

namespace Narnia.BaseInfo
{
    [Serializable]
    public class ATypeListParams
    {
        public ulong parid;
    }
    [Serializable]
    public class ATypeListPagerSource : DbPagerDataSource<ATypeListParams>
    {
        public ATypeListPagerSource(string connectionString, ATypeListParams currParams)
            : base(connectionString)
        {
            this.queryParams = currParams; ;
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ATypeListHelper atypeListHelper = new ATypeListHelper(dbHelper,AppUtils.GetProfileId());
            return atypeListHelper.QueryATypeList(this.queryParams);
        }
    }
}
