/*
 * Resets one profile's business data inside one database transaction while keeping its master
 * records. Rebuild copies six options from the request object into fields and then runs the steps
 * in order: a modify check, a wipe of every base table that is not on the keep list, option-driven
 * clean-ups of the kept tables, an optional system setting, and a reset of the period settings.
 * After these steps it clears the cached selections of ten selectors. Any exception rolls back the
 * earlier database changes and is rethrown.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Selector;

namespace Narnia.Assistant
{
    public class RebuildSystemPageHelper
    {
        /// <summary>
        /// ClearTables skips these tables. The names are lowercase because GetTables lowercases
        /// schema names before the lookup. Rows in these tables are instead deleted or reset
        /// selectively by ResetBaseInfos and its helpers.
        /// </summary>
        private static string[] baseinfoTables = new string[]
        {
            "atype","btype","ptype","loginuser","stock",
            "employee","sysdata","syscon","contactor","buyer",
            "vchtype","inigoodsstocks","lendborrow00", 
            "dlyndx", "bakdly", "goodswar", "areatype","department",
            "vipcardtypes","vipcardautodiscounts","t_vipglyph","vipcards","promodly",
            "promondx","promoplan","inicommission", "price", "groupmain",
            "groupdetail",  "unitprice",  "vchlastunit",  "dlyndxorder",  "bakdlyorder", "bakdly_detail",
            "bakgathering","ptype_prop","ptype_prop_taobaoprop","ptype_propvalue","ptype_taobaovalue","ptype_ptypepropvalues",
            "ptype_relation","inigoodsstocks_detail","bakdlyorder_detail","inicommission_detail","eshop",
            "ptype_suite","ptype_suitedetail", "ptype_taobaoclass","freightfee_config","freightfee_configdetail",
            "ptype_sku", "baseinfo_forbid"
        };

        private ulong _profileid = AppUtils.GetProfileId();
        private bool _clearPType = false; //清空商品资料
        private bool _clearDraft = false; //清空单据草稿
        private bool _clearInit = false; //清空年初
        private int _promotionBillOption = 0; //清理促销单 0，不处理；1，清理已完成促销单；2，清理全部促销单
        /// <summary>
        /// In ClearOrderBill only the value 1 deletes the order rows. Any other value resets the
        /// order progress columns instead.
        /// </summary>
        private int _orderBillOption = 0;//将订货单据转成销售单据  0 不处理，1 转成销售单据
        private bool _enableXcode = false;//是否启用电商

        /// <summary>
        /// All options are read before the transaction opens, so every step sees the same settings.
        /// ClearTables runs before ResetBaseInfos, so the later helpers only need to handle the
        /// kept tables. The modify check runs first, so an exception from it stops the run before
        /// any delete.
        /// </summary>
        public void Rebuild(IHashObject paramInfo)
        {
            _clearPType = paramInfo.GetValue<bool>("ClearPType");
            _clearDraft = paramInfo.GetValue<bool>("ClearDraft");
            _clearInit = paramInfo.GetValue<bool>("ClearInitial");
            _orderBillOption = paramInfo.GetValue<int>("OrderBillOption");
            _promotionBillOption = paramInfo.GetValue<int>("PromotionBillOption");
            _enableXcode = paramInfo.GetValue<bool>("EnableXcode");

            DbHelper dbHelper = AppUtils.CreateDbHelper();
            using(dbHelper)
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    ClearTables(dbHelper);
                    ResetBaseInfos(dbHelper);
                    EnableXcode(dbHelper);
                    SetIniOver(dbHelper);
                    new BTypeSelector().ClearSelectedInfo();
                    new ATypeSelector().ClearSelectedInfo();
                    new ETypeSelector().ClearSelectedInfo();
                    new PTypeSelector().ClearSelectedInfo();
                    new VchTypeSelector().ClearSelectedInfo();
                    new SuiteSelector().ClearSelectedInfo();
                    new KTypeSelector().ClearSelectedInfo();
                    new FreightBTypeSelector().ClearSelectedInfo();
                    new DepartmentSelector().ClearSelectedInfo();
                    new CommissionSelector().ClearSelectedInfo();
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // The exception is rethrown unchanged after the rollback, and the using block
                    // then disposes the helper.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists the base tables of the connection's current database, excluding views. Names are
        /// lowercased and trimmed to match the keep list, so a table named PType comes back as
        /// ptype.
        /// </summary>
        private List<string> GetTables(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@database", dbHelper.Connection.Database);
            DataRowCollection rows = dbHelper.ExecuteSQL("select TABLE_NAME from information_schema.tables where table_schema=@database AND TABLE_TYPE = 'BASE TABLE'").Rows;
            List<string> result = new List<string>();
            foreach (DataRow row in rows)
            {
                result.Add(row[0].ToString().ToLower().Trim());
            }
            return result;
        }

        /// <summary>
        /// Calls dbHelper.Delete with column profileid and the current profile id for every base
        /// table not in baseinfoTables. IndexOf is an exact, case-sensitive match, which works only
        /// because both lists are lowercase.
        /// </summary>
        private void ClearTables(DbHelper dbHelper)
        {
            List<string> ignoredTables = new List<string>(baseinfoTables);
            List<string> tableNames = GetTables(dbHelper);
            foreach (string tableName in tableNames)
            {
                if (ignoredTables.IndexOf(tableName) > -1)
                {
                    continue;
                }
                else
                    dbHelper.Delete(tableName, "profileid", _profileid);
            } 
        }

        /// <summary>
        /// ClearBaseInfo, ClearBill and ClearOrderBill always act; ClearBill and ClearOrderBill
        /// each pick one of two branches. ClearPType, ClearInit and ClearPromotionBill act only
        /// when their option asks for it.
        /// </summary>
        private void ResetBaseInfos(DbHelper dbHelper)
        {
            ClearBaseInfo(dbHelper);
            ClearPType(dbHelper);
            ClearInit(dbHelper);
            ClearBill(dbHelper);
            ClearOrderBill(dbHelper);
            ClearPromotionBill(dbHelper);
        }

        /// <summary>
        /// Runs only when ClearPType is set. It removes every ptype row of the profile except the
        /// one whose typeid is '00000' and zeroes sonnum, soncount and technicalservicerate on what
        /// remains. It then deletes the price, unit, relation, property, suite, class and SKU
        /// tables tied to products.
        /// </summary>
        private void ClearPType(DbHelper dbHelper)
        {
            if(_clearPType)
            {
                string sql = 
@" delete from ptype where profileid=@profileid and typeid!='00000';
                       delete from goodswar where profileid=@profileid;
                       update ptype set sonnum=0,soncount=0,technicalservicerate=null where profileid=@profileid;
                       delete from unitprice where profileid=@profileid;
                       delete from price where profileid=@profileid;
                       delete from vchlastunit where profileid=@profileid;
                       delete from ptype_relation where profileid=@profileid;
                       delete from ptype_propvalue where profileid=@profileid and ptypeid<>0;
                       delete from ptype_ptypepropvalues where profileid=@profileid;
                       delete from ptype_suite where profileid=@profileid;
                       delete from ptype_suitedetail where profileid=@profileid;
                       delete from ptype_taobaoclass where profileid=@profileid;
                      delete from ptype_propvalue where profileid=@profileid and ptypeid<>0;
                      delete from ptype_taobaovalue where profileid=@profileid;
                      delete from ptype_prop_taobaoprop where profileid=@profileid;
                      delete from ptype_sku where profileid=@profileid;";
                dbHelper.AddParameter("@profileid", _profileid);
                dbHelper.ExecuteNonQuerySQL(sql);
                PTypeSelector selector = new PTypeSelector();
                selector.ClearSelectedInfo();
            }
        }

        //base info 处理
        private void ClearBaseInfo(DbHelper dbHelper)
        {
            // Always runs. It zeroes artotal and aptotal on btype and total plus ttl01 to ttl12 on
            // atype. It physically removes rows flagged deleted=1 from six master tables. Each VIP
            // card gets nowtotal set back to initotal and its usage counters cleared.
            dbHelper.AddParameter("@profileid", _profileid);
            dbHelper.ExecuteNonQuerySQL(@"update btype set artotal=0,aptotal=0 where profileid=@profileid;
                   update atype set total=0,ttl01=0,ttl02=0,ttl03=0,ttl04=0,ttl05=0,ttl06=0,ttl07=0,ttl08=0,ttl09=0,ttl10=0,ttl11=0,ttl12=0 where profileid=@profileid;
                   delete from btype where deleted=1 and profileid=@profileid;
                   delete from atype where deleted=1 and profileid=@profileid;
                   delete from ptype where deleted=1 and profileid=@profileid;
                   delete from vchtype where deleted=1 and profileid=@profileid;
                   delete from areatype where deleted=1 and profileid=@profileid;
                   delete from department where deleted=1 and profileid=@profileid;
                   update vipcards set nowtotal=initotal,lastdate=null,lasttotal=0,lastrate=0,lastdiscounttotal=0,
                                nowdiscounttotal=0,usedcount=0,periodtotal=0,usedintegral=0 where profileid=@profileid;
                   update vchtype set snmax=0 where profileid=@profileid;");//商品的库存是用仓库统计的，此处不能清零
        }

        //年初处理
        private void ClearInit(DbHelper dbHelper)
        {
            // Runs only when ClearInitial is set. It zeroes total00, artotal00 and aptotal00, and
            // empties inigoodsstocks, lendborrow00 and inicommission together with their detail
            // tables.
            if(_clearInit)
            {
                dbHelper.AddParameter("@profileid", _profileid);
                dbHelper.ExecuteNonQuerySQL(@"update atype set total00=0 where profileid=@profileid;
                      update btype set artotal00=0, aptotal00=0 where profileid=@profileid;
                      delete from inigoodsstocks where profileid=@profileid;
                      delete from inigoodsstocks_detail where profileid=@profileid;
                      delete from lendborrow00 where profileid=@profileid;
                      delete from inicommission where profileid=@profileid;
                      delete from inicommission_detail where profileid=@profileid;");
            }
        }

        //单据处理
        private void ClearBill(DbHelper dbHelper)
        {
            // With ClearDraft set, every dlyndx row of the profile is removed along with bakdly,
            // bakdly_detail and bakgathering. Otherwise a dlyndx row survives only when draft
            // equals 1, so draft=0 goes and draft=1 stays. In that case bakdly is untouched and
            // bakgathering loses only rows with vchcode above 0.
            dbHelper.AddParameter("@profileid", _profileid);
            if (_clearDraft)
            {
                //清空所有草稿
                dbHelper.ExecuteNonQuerySQL(@"delete from dlyndx where profileid=@profileid; 
                      delete from bakdly where profileid=@profileid;
                      delete from bakdly_detail where profileid=@profileid;
                      delete from bakgathering where profileid=@profileid");
            }
            else
            {
                //清空未审核单据
                dbHelper.ExecuteNonQuerySQL(@"delete from dlyndx where draft<>1 and profileid=@profileid;
                      delete from bakgathering where profileid=@profileid and vchcode>0");
            }
        }

        //订购单处理
        private void ClearOrderBill(DbHelper dbHelper)
        {
            // OrderBillOption 1 deletes all order headers and lines. Any other value keeps them,
            // resets toqty to 0 on bakdlyorder and clears OrderOver, UserOver and comment on
            // dlyndxorder.
            dbHelper.AddParameter("@profileid", _profileid);
            if (_orderBillOption == 1)
            {
                //清空所有订货
                dbHelper.ExecuteNonQuerySQL(@"delete from dlyndxorder where profileid=@profileid; 
                      delete from bakdlyorder where profileid=@profileid;
                      delete from bakdlyorder_detail where profileid=@profileid");
            }
            else
            {
                //修改订货剩余数量
                dbHelper.ExecuteNonQuerySQL(@"update bakdlyorder set toqty=0 where profileid=@profileid;
                      update dlyndxorder set OrderOver=0, UserOver=0,comment='' where profileid=@profileid");
            }
        }

        //促销单处理
        private void ClearPromotionBill(DbHelper dbHelper)
        {
            // Values other than 1 or 2 leave promotions untouched.
            if (_promotionBillOption == 0) return;
            //清空已经完成的促销单
            if (_promotionBillOption == 1)
            {
                // Option 1 targets headers whose promoenddate is before the database's current
                // date and whose status equals BillStateType.Inited. The promodly and promoplan
                // deletes find their rows through promondx, so the promondx delete must run last
                // or those rows would be left behind.
                dbHelper.AddParameter("@status", ((int)BillStateType.Inited));
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(String.Format(
                     @"delete from promodly where   vchcode in (select vchcode from promondx where  profileid = @profileid and curdate() > promoenddate and status = @status );
                                                                                 delete from promoplan where  vchcode in (select vchcode from promondx where  profileid = @profileid and curdate() > promoenddate and status = @status );
                                                                                 delete from promondx where profileid = @profileid and curdate() > promoenddate and status = @status ;"
                ));
            }//清空全部促销单
            else if (_promotionBillOption == 2)
            {
                // Option 2 deletes all promotion rows of the profile. Statement order does not
                // matter here because each statement filters on profileid directly.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(
                     @"delete from  promoplan where profileid = @profileid;
                                                               delete from  promodly where profileid = @profileid;
                                                               delete from  promondx where profileid = @profileid;"
                );
            }
        }

        /// <summary>
        /// Starts period 1, beginning and ending today, and marks the opening setup as not finished
        /// by writing iniover 0 and clearing inioverdate. The date text comes from
        /// ToShortDateString, so its format follows the current culture.
        /// </summary>
        private void SetIniOver(DbHelper dbHelper)
        {
            string today = DateTime.Today.ToShortDateString();
            AppUtils.SetSysData(dbHelper, "period", "1");
            AppUtils.SetSysData(dbHelper, "period_startdate", today);
            AppUtils.SetSysData(dbHelper, "period_enddate", today);
            AppUtils.SetSysData(dbHelper, "iniover", "0");
            AppUtils.SetSysData(dbHelper, "inioverdate", "");
        }

        /// <summary>
        /// Writes xcodeRelationMode only when EnableXcode is true. When it is false, the stored
        /// value is left as it is.
        /// </summary>
        private void EnableXcode(DbHelper dbHelper)
        {
            if(_enableXcode)
                AppUtils.SetSysData(dbHelper, "xcodeRelationMode", "1");
        }
    }
}
