/*
 * Assigns seller appraisal templates to orders. AddSellerBatchAppraise loads the current profile's
 * templates, optionally only those marked default, then gives each order the rating and content of
 * a randomly chosen template, changing the passed rows in place and returning the same list.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class BatchAppraiseHelper
    {

        DbHelper dbHelper;

        public BatchAppraiseHelper(DbHelper dbHelper)
    	{
            this.dbHelper = dbHelper;
        }

        //添加卖家评价内容
        public HashObjectList AddSellerBatchAppraise(HashObjectList data, bool isDefault)
        {
            HashObjectList appraiseInfo = GetAppraiseInfo(isDefault);
            return AddAppraiseInfoToTrades(data, appraiseInfo);
        }

        //获取评价信息  这个不用了
        private HashObjectList GetAppraiseInfo()
        {
            return GetAppraiseInfo(false);
        }
        /// <param name="isDefault">是否是默认商家评价[商家评价]的数据</param>
        private HashObjectList GetAppraiseInfo(bool isDefault)
        {
            string sql = string.Empty;
            // With isDefault only rows with ifdefault=1 are read; finding no template at all
            // throws and tells the user to set some up first.
            if (isDefault) sql = "SELECT * FROM appraise WHERE profileid=@profileid AND ifdefault=1 ";
            else
                sql = "SELECT * FROM appraise WHERE profileid=@profileid";
            IHashObjectList lst = new HashObjectList();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            lst = dbHelper.Select(sql);
            if (lst == null || lst.Count == 0) throw new Exception("请先在【评价管理】里面设置评价信息！");
            return (HashObjectList)lst;
        }

        /// <summary>
        /// 为交易挑选评价信息
        /// </summary>
        private HashObjectList AddAppraiseInfoToTrades(HashObjectList data, HashObjectList appraiseInfo)
        {
            Random rd = new Random();
            int r;
            foreach (HashObject order in data)
            {
                // Next's upper bound is exclusive, so with 3 templates r is 0, 1 or 2; both fields
                // take the same r so rating and text come from one template.
                r = rd.Next(0, appraiseInfo.Count);
                order["saleappraise"] = appraiseInfo.Count == 0 ? "" : appraiseInfo[r]["sellerappraise"];
                order["saleappraisecontent"] = appraiseInfo.Count == 0 ? "" : appraiseInfo[r]["content"];
            }
            return data;
        }
    }
}
