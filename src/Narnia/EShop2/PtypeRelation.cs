using System;
using System.Collections;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Top4Net;

namespace Narnia.EShop2 {
    /// <summary>
    /// 配置商品对应关系
    /// Mode: null, TaobaoOnly  当设置为TaobaoOnly时，不显示本地商品列表
    /// </summary>
    [NeedLogin]
    public class PtypeRelation : DbPage {
        public override void Initialize() {
            base.Initialize();
            AppUtils.PreparePTypePropInfosContext(Context);

            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(DbHelper);
            Context["eshops"] = eshops;

            Context["eshopproductlist"] = new EShopProductPagerDataSource(null);
            Context["productlist"] = new LocalPTypeBarCodePagerDataSource(AppUtils.ConnectionString);
            Context["ptypesuitelist"] = new LocalPTypeSuiteBarCodePagerDataSource(AppUtils.ConnectionString);


            // With the fallback sizes 555 and 984 the height is 535 and each list gets half the
            // width, 492; TaobaoOnly instead gives the shop list 984 - 174 = 810.
            Context["clientheight"] = Context.GetClientHeight(555) - 20;
            Context["clientwidth"] = Context.GetClientWidth(984) / 2;
            Context["sellerCids"] = null;

            String mode = Request["Mode"];
            Context["mode"] = mode;
            if (mode == "TaobaoOnly") {
                Context["title"] = "设置淘宝商家编码";
                Context["showLocal"] = false;
                //宽度加回被本地商品列表占掉的宽度
                Context["clientwidth"] = Context.GetClientWidth(984) - 174;
            }
            else {
                Context["title"] = "商品对应关系设置";
                Context["showLocal"] = true;
            }
        }

        [WebMethod]
        public IHashObjectList GetSellerCids(ulong eshopId) {
            IHashObjectList ret = new HashObjectList();
            TaobaoGateway taobaoApiGateway = EShopUtils.CreateTaobaoGateway(DbHelper, eshopId);
            ret = taobaoApiGateway.GetSellerClass();
            return ret;
        }

        //保存本地商品[或套装]和淘宝宝贝的对应关系
        [WebMethod]
        public int SaveRelation(ulong eshopId, ArrayList productList) {
            //将productList保存起来,再根据商品列表返回未成功的商品
            PTypeRelationHelper taobao = new PTypeRelationHelper(DbHelper);
            // Failed items are kept in Session["ListingGoodsError"] for later display and only
            // their count is returned, so 0 means everything was saved.
            ArrayList unsuccess = taobao.SaveRelation(eshopId, productList);
            Session["ListingGoodsError"] = unsuccess;
            return unsuccess.Count;
        }

        //保存本地商品对照码
        [WebMethod]
        public string SavePTypeXcode(ulong skuId, string xcode) {
            // An empty code is stored as NULL, clearing the SKU's code.
            if (string.IsNullOrEmpty(xcode)) xcode = null;
            try {
                DbHelper.AddParameter("@id", skuId);
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DbHelper.AddParameter("@xcode", xcode);
                DbHelper.ExecuteNonQuerySQL("update ptype_sku set xcode=@xcode where id=@id and profileid=@profileid");
            }
            catch (Exception ex) {
                // A uniqueness clash is detected by the database error text containing "Duplicate
                // entry" and turned into a message naming the code; other errors propagate, and an
                // empty return means success.
                if (ex.Message.Contains("Duplicate entry")) return string.Format("输入的对照码【{0}】已经存在，修改失败！", xcode);
                else throw;
            }
            return string.Empty;
        }

        //保存本地商品套装对照码 
        [WebMethod]
        public string SavePTypeSuiteXcode(ulong suiteId, string xcode) {
            // Empty input clears the code as NULL; since xcode = NULL matches no row in SQL,
            // clearing never counts as a duplicate.
            if (string.IsNullOrEmpty(xcode)) xcode = null;
            string errMsg = string.Empty;
            DbHelper.BeginTransaction();
            try {
                // The check skips the suite itself (id <> @id), so saving an unchanged code
                // succeeds; a clash returns a message without running the update.
                string checkXcodeSql = @"select 1 from ptype_suite where xcode = @xcode and id <> @id and profileid=@profileid limit 1";
                DbHelper.AddParameter("@id", suiteId);
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DbHelper.AddParameter("@xcode", xcode);
                IHashObject row = DbHelper.SelectFirstRow(checkXcodeSql);
                if (row != null) {
                    errMsg = "对照码重复，请输入其他对照码！";
                    return errMsg;
                }
                DbHelper.AddParameter("@id", suiteId);
                DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DbHelper.AddParameter("@xcode", xcode);
                DbHelper.ExecuteNonQuerySQL("update ptype_suite set xcode=@xcode where id=@id and profileid=@profileid");
                DbHelper.CommitTransaction();
            }
            catch (Exception) {
                // Any failure rolls back the update and rethrows.
                DbHelper.RollbackTransaction();
                throw;
            }
            return errMsg;
        }

        /// <summary>
        /// 获取count个自动生成的商家编码
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        [WebMethod]
        public ulong[] GetAutoCreateOuterIds(int count) {
            // Each id comes from DbHelper.NewCuid; count 0 gives an empty array.
            ulong[] ret = new ulong[count];
            for (int i = 0; i < count; i++) {
                ret[i] = DbHelper.NewCuid();
            }
            return ret;
        }
    }

    [Serializable]
    public class EShopProductParams {
        public ulong eshopId;
        public string eshopName;
        public string status;
        public string name;
        public string outerId;
        public string sellerCid;
        public bool outerIdIsEmpty;
    }
}
