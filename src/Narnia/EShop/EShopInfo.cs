/*
 * Edits an online-shop record of the current profile. Initialize puts default customer, warehouse
 * and account ids into the page context. Save, called from the client, runs the helper's checks
 * and then an update or insert inside one transaction, rolling back and rethrowing on any
 * exception. The helper checks that the shop name and the shop account are not used by another
 * live shop, and that the chosen account row still exists. It writes the shop and sends
 * registration info for shop type "0" accounts. Queries are limited to the profile id from
 * AppUtils.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Carpa.Web;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.EShop
{
    /// <summary>
    /// 网店信息维护
    /// </summary>
    [NeedLogin]
    public class EShopInfo : Carpa.Web.Script.DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObject row;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                EShopInfoPageHelper dataHelper = new EShopInfoPageHelper(dbHelper);
                row = dataHelper.GetDefaultData();
            }
            // GetDefaultData builds a fresh object with no shoptype key, so Add does not collide
            // and a new page defaults to shop type 0.
            if (row == null)
                row = new HashObject();
            row.Add("shoptype", 0);
            Context["datasource"] = row;
            Context["ist5own"] = ProductController.IsT5Own;
            // show is false when the run parameters contain "nav" anywhere, e.g. "nav=1", and true
            // when they are null or lack it.
            if ((string)Context.RunParams != null && ((string)Context.RunParams).IndexOf("nav") >= 0)
                Context["show"] = false;
            else
                Context["show"] = true;
        }
        #region 保存相关

        /// <summary>
        /// 保存
        /// </summary>
        //EshopData 该数据结构中包含修改后的网店信息和是否需要发送开店成功信息
        [WebMethod]//从客户端传递数据过来,服务端保存，返回保存结果
        public EshopData Save(IHashObject data)
        {
            // The row locks taken by the helper's for update checks last until this commit or
            // rollback.
            DbHelper.BeginTransaction();
            try
            {
                EShopInfoPageHelper dataHelper = new EShopInfoPageHelper(DbHelper);
                EshopData eshopData = dataHelper.Save(data);

                DbHelper.CommitTransaction();
                return eshopData;
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// 根据网店的仓库ID查询仓库的名称和状态
        /// </summary>
        [WebMethod]
        public IHashObject GetStockInfo(ulong id)
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.AddParameter("@id", id);
            // state is empty for an active warehouse and '停用' when isstop is nonzero; deleted rows
            // and other profiles' rows are excluded.
            string sqlStr = "SELECT s.*,(CASE s.isstop WHEN 0 THEN '' ELSE '停用' END) AS state FROM stock s WHERE deleted=0 AND profileid=@profileid AND id=@id";
            return DbHelper.SelectFirstRow(sqlStr);
        }

        #endregion 保存相关
    }

    /// <summary>
    /// 网店信息页面处理
    /// </summary>
    public class EShopInfoPageHelper
    {
        public EShopInfoPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profileid = AppUtils.GetProfileId();
        }

        /// <summary>
        /// 帐套ID
        /// </summary>
        private UInt64 profileid;

        /// <summary>
        /// 数据操作帮助接口
        /// </summary>
        private DbHelper dbHelper;

        /// <summary>
        /// 检查编号是否重复
        /// </summary>
        private void CheckUsercode(string usercode, UInt64 id)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@usercode", usercode);
            dbHelper.AddParameter("@id", id);
            // Excluding the record's own id lets an edited shop keep its own code.
            IHashObject rowWithSameCode = dbHelper.SelectFirstRow(@"select * from eshop where profileid=@profileid and usercode=@usercode and id<>@id and deleted=0");
            AppUtils.CheckError(rowWithSameCode != null, "编号不能重复!");
        }

        /// <summary>
        /// 检查网店名称是否重复
        /// </summary>
        private void CheckName(string name, UInt64 id)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@name", name);
            dbHelper.AddParameter("@id", id);
            // for update locks matching rows until the surrounding transaction ends.
            IHashObject rowWithSameName = dbHelper.SelectFirstRow(@"select * from eshop where profileid=@profileid and fullname=@name and id<>@id and deleted=0 for update");
            AppUtils.CheckError(rowWithSameName != null, "网店名称不能重复!");
        }
        /// <summary>
        /// 检测帐户是否重复淘宝检测 sql
        /// </summary>
        private void CheckTaoBaoAccount(ulong id, string shopaccount, string type)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@shopaccount", shopaccount);
            dbHelper.AddParameter("@shoptype", type);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            var sql = @"select id from eshop where id<>@id and shopaccount=@shopaccount and profileid=@profileid and shoptype=@shoptype and deleted=0 limit 1 for update";

            // A non-null scalar means another live shop of the same type in this profile uses the
            // account; the same account under a different shoptype passes.
            object o = dbHelper.ExecuteScalerSQL(sql);
            if (null != o)
            {
                throw new Exception("网店帐户不能重复！");
            }
        }

        private void CheckAtype(ulong id, string name)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@id", id);
            // Here the failing condition is a missing row: the account must exist and not be
            // deleted, and the message names it by the client-supplied afullname.
            IHashObject atypeRow = dbHelper.SelectFirstRow(@"select * from atype where id=@id and profileid=@profileid and deleted=0 limit 1 for update");
            AppUtils.CheckError(atypeRow == null, "会计科目：" + name + "，已经被删除!");
        }

        public void CheckEShopsCount()
        {
            // Fails once the count reaches the maximum, e.g. with a maximum of 5 a profile already
            // holding 5 shops cannot pass.
            AppUtils.CheckError(EShopUtils.GetEShopsCount(dbHelper) >= AppUtils.GetMaxEshopCount(), "当前帐套已达到最大的网店注册数量！");
        }

        public EshopData Save(IHashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            BaseInfoChecker infoChecker = new BaseInfoChecker(dbHelper);
            infoChecker.CheckBTypeCanUsed(data.GetValue<ulong>("shopbtypeid"), "");
            infoChecker.CheckKTypeCanUsed(data.GetValue<ulong>("shopktypeid"), "");
            EshopData savedModel = default(EshopData);

            savedModel.SendShopRegisterSate = false;
            // The presence of an id key, not its value, decides between updating an existing shop
            // and inserting a new one.
            if (data.ContainsKey("id"))//修改网店信息
            {
                BaseInfoChecker eshopUsedChecker = new BaseInfoChecker(dbHelper);
                eshopUsedChecker.CheckEShopCanUsed(data.GetValue<ulong>("id"), "");

                //检测淘宝帐户不能重复
                CheckTaoBaoAccount((ulong.Parse(data["id"].ToString())),data["shopaccount"].ToString(),data["shoptype"].ToString());
                CheckName(data["fullname"].ToString(), ulong.Parse(data["id"].ToString()));
                CheckAtype(ulong.Parse(data["shopatypeid"].ToString()), data["afullname"].ToString());
                // Sent only for shop type "0" and only when account or type differs from the
                // client's copyShopAccount/copyShopType, e.g. changing type 1 to 0 with the same
                // account sends it, while saving unchanged type-0 data does not.
                if ((data["copyShopAccount"].ToString() != data["shopaccount"].ToString() ||
                    data["copyShopType"].ToString() != data["shoptype"].ToString()) && data["shoptype"].ToString() == "0")//网店淘宝账号不为空
                {
                    EShopUtils.SendRegisterInfo(data["shopaccount"].ToString());
                }
                // Only these columns are written, so other keys the client sends, such as display
                // names, never reach the eshop table.
                IHashObject eshop = new HashObject();
                eshop["id"] = data["id"];
                eshop["fullname"] = data["fullname"];
                eshop["name"] = data["name"];
                eshop["comment"] = data["comment"];
                eshop["shoptype"] = data["shoptype"];
                eshop["shopaccount"] = data["shopaccount"];
                eshop["shopatypeid"] = data["shopatypeid"];
                eshop["shopktypeid"] = data["shopktypeid"];
                eshop["shopbtypeid"] = data["shopbtypeid"];
                eshop["appkey"] = data["appkey"];
                eshop["appsecret"] = data["appsecret"];
                eshop["namepy"] = data["namepy"];
                dbHelper.Update("eshop", "id", eshop);

                // shoptypename is set on data, not on eshop, so it returns to the client without
                // being stored.
                if (data["shoptype"].ToString() == "0")//淘宝修改
                {
                    data["shoptypename"] = "淘宝";
                }
                else
                {
                    data["shoptypename"] = "其他";
                }
                // The session copy is replaced only when one already exists; it gets the written
                // columns plus kfullname for display.
                if (AppUtils.CurrentSession["currentEshopInfo"] != null)
                {
                    eshop["kfullname"] = data["kfullname"];
                    AppUtils.CurrentSession["currentEshopInfo"] = eshop;
                }
            }
            else//新建网店信息
            {
                //这里需要考虑网店帐户唯一性
                CheckTaoBaoAccount(0, data["shopaccount"].ToString(),data["shoptype"].ToString());//没有id

                // The account check above used 0 as the excluded id; the id key is absent in this
                // branch, so Add cannot collide and the new id exists before the name check uses
                // it.
                data.Add("id", DbHelper.NewCuid());
                this.CheckName(data["fullname"].ToString(), ulong.Parse(data["id"].ToString()));
                CheckAtype(ulong.Parse(data["shopatypeid"].ToString()), data["afullname"].ToString());
                data.Add("profileid", profileid);

                data.Remove("bfullname");//插入网店的必填项
                data.Remove("kfullname");
                data.Remove("afullname");
                data.Remove("freightbfullname");

                // shoptypename is added only after the insert, so it stays out of the stored row.
                dbHelper.Insert("eshop", data);

                if (data["shoptype"].ToString() == "0")//淘宝
                {
                    // Unlike an update, every new type-"0" shop sends registration info.
                    EShopUtils.SendRegisterInfo(data["shopaccount"].ToString());
                    data["shoptypename"] = "淘宝";
                }
                else
                {
                    data["shoptypename"] = "其他";
                }
            }

            savedModel.shopData = data;
            return savedModel;
        }

        public IHashObject GetDefaultData()
        {
            dbHelper.AddParameter("@profileid", profileid);
            // The customer fields come from this profile's system customer named '淘宝客户'.
            IHashObject rowTaoBao = dbHelper.SelectFirstRow("select id as shopbtypeid,fullname as bfullname from btype where profileid=@profileid and issys=1 and name='淘宝客户'");
            HashObject custObj = new HashObject();
            custObj["shopbtypeid"] = rowTaoBao["shopbtypeid"];
            custObj["bfullname"] = rowTaoBao["bfullname"];

            rowTaoBao = GetDefaultKType(dbHelper);
            // Warehouse fields are filled only when exactly one candidate warehouse exists.
            if (rowTaoBao != null)
            {
                custObj["shopktypeid"] = rowTaoBao["id"];
                custObj["kfullname"] = rowTaoBao["fullname"];
            }

            dbHelper.AddParameter("@profileid", profileid);
            //查询支付宝科目
            rowTaoBao = dbHelper.SelectFirstRow("select id as shopatypeid,fullname as afullname from atype where profileid=@profileid and name='支付宝'");
            if (rowTaoBao != null)
            {
                custObj["shopatypeid"] = rowTaoBao["shopatypeid"];
                custObj["afullname"] = rowTaoBao["afullname"];
            }
            return custObj;
        }

        /// <summary>
        /// 取得默认的仓库（仓库表中只有一条符合条件的记录时返回该记录）
        /// </summary>
        public static IHashObject GetDefaultKType(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Candidates are leaf, undeleted warehouses with leveal above 0 and typeid other than
            // '00000'; limit 2 suffices to tell one from several, so 0 or 2 rows give null and 1
            // row is returned.
            IHashObjectList kList = dbHelper.Select(@"select id,fullname from stock 
                where profileid=@profileid and sonnum=0 and deleted=0 and typeid<>'00000' and leveal>0 limit 2");
            if (kList.Count == 1)
                return kList[0];
            else
                return null;
        }
    }

}
