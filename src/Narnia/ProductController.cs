/*
 * Reads the product edition from app settings once and answers which features that edition allows.
 * Product and IsT5Own cache their results in static fields on first read. IsT5Own calls SupportOp,
 * which reads Product, so the edition is always resolved first. The display names and feature
 * checks all switch on the cached edition.
 */
using System;
using System.Configuration;
using System.Resources;
using Carpa.Web.Script;
using Narnia;
using Narnia.PublicAPIModels;
using Top4Net;
using Carpa.Web;

namespace Narnia {
    /// <summary>
    /// 产品控制器
    /// </summary>
    public class ProductController {

        #region 常量/字段/属性

        /// <summary>
        /// NotSet marks "not read yet"; the getter replaces it on first access.
        /// </summary>
        private static Product product = Narnia.Product.NotSet;
        private static bool _IsT5Own = false;
        private static bool _OwnSet = false;

        /// <summary>
        /// 当前产品
        /// </summary>
        public static Product Product {
            get {
                if (product != Narnia.Product.NotSet) return product;
                var productValue = ConfigurationManager.AppSettings["ProductVersion"];
                // The parse ignores case, so "g5" gives G5. If the setting itself names NotSet,
                // the cache never fills and every read parses again.
                product = (Product)Enum.Parse(typeof(Product), productValue, true);
                return product;
            }
        }

        /// <summary>
        /// 是否产品T5自研网店              
        /// </summary>
        public static bool IsT5Own {
            get {
                if (!_OwnSet) {
                    var OwnAppkey = ConfigurationManager.AppSettings["T5D"];
                    // True only when T5D is exactly "1" and EShopOp is supported, which
                    // DoSupportOp allows only for T5. A false result is cached too.
                    _IsT5Own = OwnAppkey == "1" && SupportOp(ProductOp.EShopOp);
                    _OwnSet = true;
                }
                return _IsT5Own;
            }
        }
        #endregion

        #region 公共方法

        public static string GetProductEnumName() {
            // Lower-cased enum name, e.g. G5 gives "g5".
            return System.Enum.GetName(typeof(Product), Product).ToLower();
        }

        /// <summary>
        /// 产品名称
        /// </summary>        
        /// <returns></returns>
        public static string GetProductName() {
            switch (Product) {
                case Narnia.Product.G3: return "管家婆在线进销存G3";
                case Narnia.Product.G5: return "管家婆在线进销存G5";
                case Narnia.Product.T5: {
                        // A T5 edition shows as the G7 shop edition when IsT5Own, otherwise as the
                        // G5 shop edition.
                        if (IsT5Own)
                            return "管家婆在线进销存G7网店版";
                        else
                            return "管家婆在线进销存G5网店版";
                    }
                default: return "无效的产品名称";
            }
        }

        /// <summary>
        /// 产品子名称
        /// </summary>        
        /// <returns></returns>
        public static string GetProductSubName() {
            switch (Product) {
                case Narnia.Product.G3: return "在线进销存G3";
                case Narnia.Product.G5: return "在线进销存G5";
                case Narnia.Product.T5: {
                        if (IsT5Own)
                            return "在线进销存G7网店版";
                        else
                            return "在线进销存G5网店版";
                    }
                default: return "无效的产品名称";
            }
        }

        /// <summary>
        /// 根据操作类型获取当前产品是否支持
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public static bool SupportOp(ProductOp op) {
            // Product parses on first access, so this fires only when the configured value is
            // NotSet itself.
            if (Product == Product.NotSet) throw new Exception("未读配置文件");
            return DoSupportOp(op);
        }

        /// <summary>
        /// 根据操作类型获取当前产品是否支持
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        private static bool DoSupportOp(ProductOp op) {
            // Any op not listed in the switch stays false.
            var result = false;
            switch (op) {
                case ProductOp.OrderBill:
                case ProductOp.MultUnits:
                case ProductOp.BanlanceByBill:
                case ProductOp.Commission:
                case ProductOp.Consign:
                case ProductOp.ProductsInSaleStockDay:
                case ProductOp.BTypeIn:
                case ProductOp.ProductsInAndOut:
                case ProductOp.ProductsBuyInvoice:
                case ProductOp.ProductsOrderSearch:
                case ProductOp.ProductsOrderStatistics:
                case ProductOp.BTypeSale:                 
                case ProductOp.ProductsSaleAndOut:           
                case ProductOp.SalePreferential:             
                case ProductOp.ProductsSaleInvoice:          
                case ProductOp.ProductsSaleCost:             
                case ProductOp.AccountReceivable:            
                case ProductOp.EmployeeBackMoney:            
                case ProductOp.BillerBackMoney:              
                case ProductOp.BarCode:                      
                case ProductOp.ProductMeal:                  
                case ProductOp.BillChange:                   
                case ProductOp.PriceManage:                  
                case ProductOp.AreaInfo:                     
                case ProductOp.DepartmentInfo:               
                case ProductOp.SystemUserConfigTax:          
                case ProductOp.BusinessReprot:
                    // Every listed op is available on each edition except G3.
                    result = Product != Narnia.Product.G3;
                    break;
                case ProductOp.EShopOp:
                    // Shop operations exist only on T5.
                    result = Product == Narnia.Product.T5;
                    break;
                case ProductOp.G5Op:
                case ProductOp.Promotion:
                case ProductOp.VipCard:
                    // These three are G5-only.
                    result = Product == Narnia.Product.G5;
                    break;
            }

            return result;
        }

        #endregion

    }
}
