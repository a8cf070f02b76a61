/*
 * Data holders for a shop order. EShopOrder carries one trade's buyer, receiver, amounts and
 * status, with its item lines in Details and a buyer profile in buyerInfos. EShopOrderDetail
 * describes one item line and BuyerInfos one buyer. All three are serializable, so they can be
 * stored or passed whole. Clone copies an order's header and leaves its item lines behind.
 */
using System;
using System.Collections.Generic;

namespace Narnia.EShop2
{   
    /// <summary>
    /// 网店订单信息
    /// </summary>
    [Serializable]
    public class EShopOrder:ICloneable
    {
        public int IsCod;
        public bool HasMemo;
        public string BuyerMessage;
        public string SellerMemo;
        public string EShopAccount; 
        public string CustomerShopAccount; 
        public decimal Total; 
        public decimal Mallfee; 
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
        public DateTime  TradeCreateTime;
        public string TradeStatus; 
        public string TradeId;
        public List<EShopOrderDetail> Details;
        public BuyerInfos buyerInfos;

        public int EhippingType;

        public int SellerFlag;//卖家自定义标记

        public string SellerType;


        #region ICloneable 成员

        /// <summary>
        /// Copies every field except Details, which starts as a new empty list, so the clone has
        /// the same header and no item lines. buyerInfos is the same object in both orders, so a
        /// change made through one shows in the other.
        /// </summary>
        public object Clone()
        {
            return new EShopOrder()
            {
                IsCod = this.IsCod,
                HasMemo = this.HasMemo,
                BuyerMessage = this.BuyerMessage,
                SellerMemo = this.SellerMemo,
                CustomerEmail = this.CustomerEmail,
                buyerInfos = this.buyerInfos,
                CustomerFreightFee = this.CustomerFreightFee,
                CustomerPayAccount = this.CustomerPayAccount,
                CustomerReceiver = this.CustomerReceiver,
                CustomerReceiverAddress = this.CustomerReceiverAddress,
                CustomerReceiverCity = this.CustomerReceiverCity,
                CustomerReceiverDistrict = this.CustomerReceiverDistrict,
                CustomerReceiverMobile = this.CustomerReceiverMobile,
                CustomerReceiverPhone = this.CustomerReceiverPhone,
                CustomerReceiverProvince = this.CustomerReceiverProvince,
                CustomerReceiverZipcode = this.CustomerReceiverZipcode,
                CustomerShopAccount = this.CustomerShopAccount,
                Details = new List<EShopOrderDetail>(),
                EhippingType = this.EhippingType,
                EShopAccount = this.EShopAccount,
                Mallfee = this.Mallfee,
                SellerFlag = this.SellerFlag,
                SellerType = this.SellerType,
                Total = this.Total,
                TradeCreateTime = this.TradeCreateTime,
                TradeId = this.TradeId,
                TradeStatus = this.TradeStatus
            };
        }

        #endregion
    }

    /// <summary>
    /// One item line. Total, Mallfee and the rating fields are carried as given; nothing here
    /// computes them from Qty and Price.
    /// </summary>
    [Serializable]
    public class EShopOrderDetail
    {
        public string Oid;//订单详情id
        public string Num_iid;//商品数字ID,商品在淘宝的唯一ID
        public string Title;//商品标题
        public decimal Qty;//商品数量
        public decimal Price;//商品价格
        public decimal Total;
        public string SellerMemo;//Ptype_Suite_Id也在 SellerMemo里面
        public string BuyerMessage;// 用户备注
        public string OuterID;//商家外部商品ID
        public string OuterSkuID;//商家外部商品标号(商品属性组合编码)
        public string SkuPropertiesName;//物品属性
        public decimal Mallfee; //订单佣金
        public long Cid;//商品类目
        public string SkuId;//物品属性编号skuid
        public bool BuyerIsRate;//买家是否评价
        public string BuyerRate;//买家评价
        public string BuyerRateContent;//买家评论内容
        public bool SalerIsRate;//卖家是否评价
        public string SalerRate;//卖家评价
        public string SalerRateContent;//卖家评论内容
        //隐藏物品套装id
        public ulong Ptype_Suite_Id;
        /// <summary>
        /// Lk_Keys names only the value 1; every other LinkType value has no name here.
        /// </summary>
        public int LinkType;
        /// <summary>对应方式（LinkType）：1 商品（单品），其余为套餐</summary>
        public enum Lk_Keys { Ptype_Sku = 1 }
        public int Unit;
        public decimal Urate;

        //商品图片
        public string Pic_Url;
    }

    /// <summary>
    /// Buyer profile attached to an order; a cloned order shares the same instance with its source.
    /// </summary>
    [Serializable]
    public class BuyerInfos
    {
        public string Nick;//客户昵称
        public string Sex;//性别
        public int Credit;//信用度
        public int ReputablyCount;
        public decimal ReputablyPercent;
        public string Province;//买家省
        public string City;//买家市
        public string District;//买家县/区
        public string Address;//买家客户地址
        public string ZipCode;//买家客户邮编
        public DateTime Birthday;//客户生日
        public string PayAccount;//买家支付宝帐号			
        public string Email;//买家eMail			
        public string Phone;//买家电话			
        public string Mobile;//买家手机			
        public string Contactor;//买家联系人
    }

}
