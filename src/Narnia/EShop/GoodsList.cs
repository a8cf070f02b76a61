/*
 * Backs the online shop goods page. It loads the current profile's shops and usable warehouses
 * into Context, and it offers web methods to run auto-delisting and to look up the warehouse tied
 * to chosen shops. Each query adds its @profileid parameter to the shared DbHelper just before
 * selecting.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using System.Web.UI;
using System.Web.UI.WebControls;
using Top4Net.Entity.Message;
using Carpa.SDK;
using Carpa.SDK.ExceptionManagement;
using Carpa.Web.Extensions;
using System.Collections;

namespace Narnia.EShop
{
    public class GoodsList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["dataSource"] = GetAllEShop();
            Context["stockdataSource"] = GetAllStock();
            
        }
        /// <summary>
        /// 载入电商账号
        /// </summary>
        private IHashObjectList GetAllEShop()
        {
            // Only shops of the current profile that are not deleted are listed.
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            string sqlStr = "select FullName,id from eshop where profileid = @profileid and deleted=0";
            return DbHelper.Select(sqlStr);
        }
        /// <summary>
        /// 载入仓库
        /// </summary>
        private IHashObjectList GetAllStock()
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString()); 
            // Warehouses must also be active and have leveal other than 0. GROUP BY rowindex keeps
            // one row for each rowindex.
            string sqlStr = "select FullName,id from stock where profileid = @profileid and deleted=0 and isstop=0 and leveal<>0 group by rowindex";
            return DbHelper.Select(sqlStr);
        }
        /// <summary>
        /// 设置宝贝的下架方式
        /// </summary>
        /// <param name="eshops">店铺账号数组</param>
        [Carpa.Web.Ajax.WebMethod]
        public bool SetGoodAutoDelisting(HashObject[] eshops, HashObject[] stockIds, bool isUpdataZeroQty)
        {
            // Delisting is refused until Iniover reports the opening setup as finished.
            if (!AppUtils.Iniover(DbHelper))
            {
                throw new Exception("期初建账没有完成，请到期初建账..开账中进行“开账”处理，再进行宝贝下架！");
            }
            TaobaoGoodsInfo tbZero = new TaobaoGoodsInfo(DbHelper, eshops, stockIds, isUpdataZeroQty);
            // UpdataGoodsQty returns a list of errors. When it is not empty, the list is kept in
            // Session and the method returns true, so true means some goods failed.
            ArrayList list = tbZero.UpdataGoodsQty();
            if (list.Count > 0)
            {
                //将错误信息存入询session
                Session["ListingGoodsError"] = list;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 设置宝贝的下架方式
        /// </summary>
        /// <param name="eshops">店铺账号数组</param>
        private bool SetGoodAutoDelisting(HashObject[] eshops, HashObject[] stockIds)
        {
            // This overload always passes true for isUpdataZeroQty.
            return SetGoodAutoDelisting(eshops, stockIds, true);
        }
        [Carpa.Web.Ajax.WebMethod]
        public IHashObjectList SetStockInfo(HashObject[] eshops)
        {
            string eshopId = string.Empty;
            for (int i = 0; i < eshops.Length; i++)
            {
                // Each id goes through Convert.ToUInt64, so only numbers are joined into the comma
                // list. Ids 3 and 7 give "3,7" once the trailing comma is cut.
                eshopId += Convert.ToUInt64(eshops[i]["id"]) + ",";
            }
            // An empty shop array returns null before any query runs.
            if (eshopId.Length <= 0) return null;
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            eshopId = eshopId.Substring(0, eshopId.Length - 1);
            // DISTINCT lists a warehouse once even when several of the chosen shops share it. The
            // left join keeps a shop's id even when no stock row matches.
            string sql = @"select DISTINCT e.shopKTypeId as id,s.FullName as pfullname from eshop e left join stock s on s.id = e.shopKTypeId and s.profileid = @profileid
                            where e.profileid = @profileid and e.deleted = 0 and e.id in (" + eshopId + ")";
            return DbHelper.Select(sql);
        }
    }
}
