/*
 * Defines plain data holders for products, SKUs, SKU items, properties, orders, order lines and
 * buyer details pulled from an online shop. A product owns a list of SKUs and each SKU owns a list
 * of items; an order owns its line details and a BuyerInfos record. Only the SKU and SKU item
 * classes have behaviour: two SKUs are equal when they hold the same items, and items compare only
 * by PID and VID.
 */
using System;
using System.Collections.Generic;
using Carpa.Utils;

namespace Narnia.EShop
{
    /// <summary>
    /// Skus has no initializer, so it stays null until it is assigned.
    /// </summary>
    public class EShopPType
    {
        public string IID;
        public string Name;
        public string OutId;
        public string CID;
        public string Cname;
        public string SellerCID;
        public string SellerCName;
        public string Pic_Url;
        public List<EShopPTypeSku> Skus;
        /// <summary>
        /// 淘宝原价
        /// </summary>
        public decimal Price;
        public string Property_Alias;
        public string Props_Name;
    }
    public class EShopPTypeSku
    {
        public EShopPTypeSku() { }
        /// <summary>
        /// Passing true starts with an empty Items list; passing false, like the parameterless
        /// constructor, leaves Items null.
        /// </summary>
        public EShopPTypeSku(bool newEmptyItems)
        {
            if (newEmptyItems)
                Items = new List<EShopPTypeSkuItem>();
        }
        public List<EShopPTypeSkuItem> Items;
        /// <summary>
        /// Equals reads Items.Count on both objects, so both need a non-null Items list. It also
        /// sorts both lists in place, which changes their order for anyone who reads them later.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj.GetType() != GetType()) return false;
            EShopPTypeSku left = (EShopPTypeSku)obj;
            if (Items.Count != left.Items.Count) return false;
            // Items are ordered by PID and then VID, the same fields that item equality uses.
            left.Items.Sort(CompareItems);
            Items.Sort(CompareItems);
            // After sorting, the lists are compared position by position, so items (P1,V2),(P1,V1)
            // on one side equal (P1,V1),(P1,V2) on the other; the count check above keeps the
            // indices in range.
            for (int i = 0; i < Items.Count; i++)
            {
                EShopPTypeSkuItem rightItem = left.Items[i];
                EShopPTypeSkuItem leftItem = Items[i];
                if (!leftItem.Equals(rightItem)) return false;
            }
            return true;
        }
        private static int CompareItems(EShopPTypeSkuItem a, EShopPTypeSkuItem b)
        {
            // Ordinal comparison orders by raw character codes and does not depend on culture.
            int c = string.CompareOrdinal(a.PID, b.PID);
            return c != 0 ? c : string.CompareOrdinal(a.VID, b.VID);
        }
    }
    public class EShopPTypeSkuItem
    {
        public string PID;
        public string VID;
        public string PName;
        public string VName;
        public string VAlias;
        public decimal Price;
        /// <summary>
        /// PName, VName, VAlias and Price play no part, so two items with the same PID and VID but
        /// different prices are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj.GetType() != GetType()) return false;
            EShopPTypeSkuItem right = (EShopPTypeSkuItem)obj;
            return PID == right.PID && VID == right.VID;
        }
    }
    public class EShopPTypeProp
    {
        public string PID;
        public string PName;
    }
    /// <summary>
    /// Total and Mallfee exist both on the order and on each EShopOrderDetail; nothing here keeps
    /// the order figures in step with the sum of its lines.
    /// </summary>
    public class EShopOrder
    {
        public int IsCod;
        public bool HasMemo;
        public string BuyerMessage;
        public string SellerMemo;
        /// <summary>
        /// 卖家名称
        /// </summary>
        public string EShopAccount;
        /// <summary>
        /// 商品标题(挂物流备注用)
        /// </summary>
        public string Title;
        /// <summary>
        /// 买家名称
        /// </summary>
        public string CustomerShopAccount;
        /// <summary>
        /// 数量
        /// </summary>
        public decimal Num;

        /// <summary>
        /// 淘宝订单现价总额=num*price
        /// </summary>
        public decimal Total;

        /// <summary>
        /// 商城费用
        /// </summary>
        public decimal Mallfee;


        /// <summary>
        /// 淘宝中收 = Payment+PostFee
        /// </summary>
        public decimal CustomerFreightFee;
        public string CustomerPayAccount;
        public string CustomerEmail;
        public string CustomerReceiver;
        public string CustomerReceiverProvince;
        public string CustomerReceiverCity;
        public string CustomerReceiverDistrict;
        public string CustomerReceiverAddress;
        public string CustomerReceiverPhone;
        public string CustomerReceiverMobile;
        public string CustomerReceiverZipcode;
        /// <summary>
        /// DateTime is a value type, so an unset time reads as DateTime.MinValue, not null.
        /// </summary>
        public DateTime TradeCreateTime;
        public string TradeStatus;
        public string TradeId;
        public string OrderId;
        public List<EShopOrderDetail> Details;
        public bool BuyerIsRate;
        public string BuyerRate;
        public string BuyerRateContent;
        public bool SalerIsRate;
        public string SalerRate;
        public string SalerRateContent;
        public int EhippingType;
        /// <summary>
        /// 淘宝旗帜
        /// </summary>
        public int SellerFlag;
        //买家其他信息
        public BuyerInfos buyerInfos;

        public string SellerType;

        /// <summary>
        ///淘宝成交时间
        /// </summary>
        public DateTime TradeEndTime;
    }
    public class EShopOrderDetail
    {
        public EShopPType PType;
        public string PtypeName;
        /// <summary>
        /// 数量
        /// </summary>
        public decimal Qty;

        /// <summary>
        /// 淘宝订单现价
        /// </summary>
        public decimal Price;
        /// <summary>
        /// 淘宝订单现价总额
        /// </summary>
        public decimal Total;

        /// <summary>
        /// 商城费用
        /// </summary>
        public decimal Mallfee;
        public string SellerMemo;
        public string BuyerMessage;
        /// <summary>
        /// 是否已退款
        /// </summary>
        public string RefundStatus;
    }

    /// <summary>
    /// 买家其他旗平台返回的信息
    /// </summary>
    public class BuyerInfos
    {
        public string Nick;
        public string Sex;
        public int Credit;
        public int ReputablyCount;
        public decimal ReputablyPercent;
        public string Province;
        public string City;
        public string District;
        public string Address;
        public string ZipCode;
        /// <summary>
        /// An unset birthday reads as DateTime.MinValue, not null.
        /// </summary>
        public DateTime Birthday;
        public string PayAccount;
        public string Email;
        public string Phone;
        public string Mobile;
        public string Contactor;

    }
}
