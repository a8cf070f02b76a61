/*
 * Plain data holders for a listed shop product. EShopPType carries one item with its category,
 * price and Num, plus lists of EShopPTypeSku variants and EShopPtypePropImage pictures tied to
 * property strings. The only link between parent and children is these lists and the item id
 * fields.
 */
using System.Collections.Generic;

namespace Narnia.EShop2
{
    public class EShopPType
    {
        public string Num_Iid;
        public string Name;
        public string OutId;
        public string Cid; 
        public string Cname; 
        public string SellerCID; 
        public string SellerCName;
        public string Pic_Url;
        public long Auction_Point;
        public List<EShopPTypeSku> Skus;

        public List<EShopPtypePropImage> PropImages;


        public decimal Price;
        public decimal Num;

       
        public string propAlias;
    }

    public class EShopPtypePropImage
    {
        public string NumIid;
        public string Pic_url;
        public string Properties;
    }

    public class EShopPTypeSku
    {
        public long NumIId;
        public string Name;
        public string Properties;
        public long Quantity;
        public decimal Price;
        public long SkuId;
        public string OuterSkuId;
    }

}
