/*
 * A serializable filter object passed from pages to EShopSaleBillPagerSource and
 * EShopSaleBillQueryHelper, whose condition builders read its fields. Several defaults mean no
 * filter there: 2 for both printed flags, -1 for sellerflag and modifyEShopOrderSendStatus, and 0
 * for the ids. Company holds seller contact fields.
 */
using System;
using Carpa.Data.Linq;
using System.Data.SqlClient;
using Carpa.Web.Script;
using Carpa.Utility;

namespace Narnia.EShop
{
    [Serializable]
    public class EShopSaleBillQueryParams
    {
        public string orderCaluse;

        public string sendStatus = "notsend";

        public System.Object beginDate = null;

        public System.Object endDate = null;

        public string eshoporderinfo = string.Empty;

        public ulong eshopId = 0;

        public ulong ktypeid = 0;

        /// <summary>
        /// Both condition builders treat 2 as no filter and compare any other value with the stored
        /// flag.
        /// </summary>
        public short expressprinted = 2;//物流单打印状态：1：已打印；2：未打印 

        public ulong freightbtypeid = 0;//快递公司

        public int redwordType = 0;//退换货类型 0：全部 1：退货 2：换货 4：维修

        public int produrce = 0;//商品退货类型 全部1 已退货2 未退货3
       
        public short sendbillprinted = 2;//发货单打印状态：1：已打印；2：未打印 

        public int sellerflag = -1;//0：关闭；1：红旗；2：黄旗；3：绿旗；4：蓝旗  5：紫旗

        public int maxCount = 0;

        public int modifyEShopOrderSendStatus = -1;

        public int orderBy = 0;//1:按订单日期排序 2：按T+订单日期排序
    }

    //卖家信息
    public class Company
    {
        //卖家姓名
        public string contactor;
        //卖家电话
        public string phone;
        //公司全称
        public string corpfullname;
        //公司地址
        public string corpaddress;
    }
}   
