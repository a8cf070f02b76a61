/*
 * Carries a business profile over into a new one at year end. Execute opens transactions on the
 * current profile's database and on the master database, checks that the run is allowed, and calls
 * YearProc, which creates the new profile record and a connection to its database. InternalExecute
 * then copies the current profile's tables into the new one. The base-info tables come first, and
 * their old-to-new id maps are kept in the *Change fields; each dependent table follows, with its
 * references rewritten through those maps and its balances and stock turned into opening values.
 * Afterwards the new profile is linked back to the old one, the old one is renamed and marked, the
 * session switches to the new profile, and the oldest earlier profile is deleted once the chain
 * reaches the limit.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Data;
using NarniaUtils;
using NarniaUtils.Models;
using Carpa.Web.Data;
using Carpa.Logging;
using Narnia.IniPeriod;

namespace Narnia.Assistant
{
    public class YearProcHelper
    {
        /// <summary>
        /// Captured once when the helper is built, so the new profile's start date, the old
        /// profile's end date, the profilestartdate setting and the opening date all carry the same
        /// timestamp.
        /// </summary>
        DateTime now = DateTime.Now;

        /// <summary>
        /// Number of earlier profiles in the prevprofileid chain at which the oldest one is deleted
        /// after a run; with four predecessors found, the oldest of them is removed.
        /// </summary>
        private const int CYearProcProfileLimit = 4;
        
        /// <summary>
        /// Connection to the current profile's database; every export reads from it, and Execute
        /// opens its transaction first and commits it last.
        /// </summary>
        DbHelper dbHelper;
        /// <summary>
        /// Connection to the new profile's database; YearProc sets it to dbHelper itself when both
        /// profiles share a database, otherwise to a fresh connection with its own transaction.
        /// </summary>
        DbHelper newProfileDbHelper;
        /// <summary>
        /// Master database connection created in Execute; it holds the profile records and is
        /// committed or rolled back together with dbHelper.
        /// </summary>
        DbHelper masterDbHelper;
        /// <summary>
        /// Connection to the oldest profile's database, chosen in CheckBeginProcAndExecute only
        /// when the chain has reached the limit, and used only by DeleteBeginProcedProfile.
        /// </summary>
        DbHelper beginProcedDbHelper;
        /// <summary>
        /// Name given to the old profile once its data has been copied; the new profile is created
        /// under a default name.
        /// </summary>
        string newProfileName;
        /// <summary>
        /// Id of the profile being closed, read from the session in the constructor.
        /// </summary>
        ulong profileId;
        ulong newProfileId;
        IHashObject newProfile;      // 新账套IHashObject
        IHashObject currentProfile;     // 当前账套IHashObject
        /// <summary>
        /// Oldest profile reached by following prevprofileid links back from the current one, or
        /// null when there is none; it is set together with procedProfileNum.
        /// </summary>
        IHashObject beginProcedProfile;
        /// <summary>
        /// How many earlier profiles that walk found.
        /// </summary>
        int procedProfileNum;

        /// <summary>
        /// Each map below goes from an id in the old profile to the new id given to the same row.
        /// InternalExecute fills them, and a lookup through them throws when the referenced row was
        /// not copied, for example because it was marked deleted.
        /// </summary>
        Dictionary<ulong, ulong> ptypeChange;       // 货品列表
        Dictionary<ulong, ulong> atypeChange;      // 账户列表
        Dictionary<ulong, ulong> stockChange;       // 仓库列表
        Dictionary<ulong, ulong> btypeChange;       // 单位往来列表
        Dictionary<ulong, ulong> etypeChange;       // 职员列表
        Dictionary<ulong, ulong> areatypeChange;    // 地区列表
        Dictionary<ulong, ulong> departmentChange;  // 部门列表
        /// <summary>
        /// orderNdxChange and dlyOrderChange are filled by ExportOrderBill and read by ExportDraft,
        /// so the order export must run first.
        /// </summary>
        Dictionary<ulong, ulong> orderNdxChange;    //订单增加变量
        Dictionary<ulong, ulong> dlyOrderChange;    //订单增加变量
        Dictionary<ulong, ulong> ptype_propvalueChange;          // 属性（属性值）列表
        Dictionary<ulong, ulong> ptype_suiteChange;          // 组合列表
        Dictionary<ulong, ulong> eshopChange;          // 网店列表
        /// <summary>
        /// Profile-record helper over the master connection; YearProc creates it, and
        /// InternalExecute and CheckBeginProcAndExecute use it.
        /// </summary>
        ProfileHelper profileHelper;

        /// <summary>
        /// exportDraft copies draft documents, and autoIniOver completes the opening of the new
        /// profile. promotionBillOption picks which promotion documents are copied: 0 copies all, 1
        /// copies all but those with status 1 whose end date has passed, and 2 copies none.
        /// </summary>
        bool exportDraft;
        bool autoIniOver;
        int promotionBillOption;

        /// <summary>
        /// Only stores the settings and reads the current profile id; no database is touched until
        /// Execute.
        /// </summary>
        public YearProcHelper(DbHelper dbHelper, bool exportDraft, bool autoIniOver, int promotionBillOption)
        {
            this.dbHelper = dbHelper;
            profileId = AppUtils.GetProfileId();
            this.exportDraft = exportDraft;
            this.autoIniOver = autoIniOver;
            this.promotionBillOption = promotionBillOption;
        }

        /// <summary>
        /// Handler run by ExportBaseInfoTable on each atype row before it is inserted. It zeroes
        /// the twelve period totals and the running total, and moves the running total into total00
        /// as the opening balance. Types whose typeid begins with 00003, 00004 or 00005 open at
        /// zero instead. For example, typeid 00001xx with total 500 gives total00 500 and total 0.
        /// </summary>
        private void ExportAccountTotalToIni(IHashObject o)
        {
            int i;
            // The column names are built with a two-digit pad, ttl01 through ttl12.
            for(i = 0; i < 12;i++)
            {
                o["ttl" + (i+1).ToString("00")] = 0.0;
            }
            // The first five characters of typeid pick the branch; a null or shorter typeid throws
            // here and aborts the run.
            string subType = (o["typeid"] as string).Substring(0, 5);
            if(subType == "00003" || subType == "00004" || subType == "00005")
            {
                o["total00"] = 0.0;
            }
            else
            {
                o["total00"] = o["total"];
            }
            o["total"] = 0.0;
        }

        /// <summary>
        /// 导出基本信息表到新账套数据库
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        private Dictionary<ulong, ulong> ExportBaseInfoTable(string table)
        {
            return ExportBaseInfoTable(table, null);
        }

        /// <summary>
        /// Copies every non-deleted row of the table into the new profile under a fresh id and
        /// returns the old-to-new id map. Rows are inserted in select order, and parid links are
        /// rewritten in a second pass, because a parent may come after its child in the list. For
        /// example, a child with parid 7 inserted before row 7 gets parid ids[7] once both rows
        /// exist.
        /// </summary>
        private Dictionary<ulong, ulong> ExportBaseInfoTable(string table, ExportBaseInfoHandler handler)
        {
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                string.Format("select * from `{0}` where profileid=@profileid and deleted=0", table));
            Dictionary<ulong, ulong> ids = new Dictionary<ulong, ulong>();

            foreach (IHashObject o in curList)
            {
                // A repeated old id makes Dictionary.Add throw, which ends the run.
                ulong newId = DbHelper.NewCuid();
                ids.Add((ulong)o["id"], newId);
                o["id"] = newId;
                o["profileid"] = newProfileId;
                // The handler may map other references, such as area or department, or reset
                // balances, before the row is written.
                if (handler != null)
                    handler(o);

                newProfileDbHelper.Insert(table, o);
            }


            /**
             * 因一级数据有赋值处理，所以父记录有可能在后
             * 在全部数据导开后，再对父记录进行更新处理
             */
            foreach (IHashObject o in curList)
            {
                object parid = o["parid"];
                // A null, DBNull or zero parid marks a top-level row and is left as is; DBNull is
                // tested before the cast, which would fail on it.
                if (parid != null && parid != DBNull.Value && (ulong)parid != 0)
                {
                    IHashObject updValues = new HashObject();
                    updValues["id"] = o["id"];
                    // o still holds the old parid here, because the first pass replaced only id,
                    // profileid and whatever the handler set. A parid whose parent was not copied
                    // is missing from ids, and the lookup throws.
                    updValues["parid"] = ids[(ulong)o["parid"]];
                    newProfileDbHelper.Update(table, "id", updValues);
                }
            }

            return ids;
        }

        /// <summary>
        /// 导出简单表（无父子、删除、ID不是ulong等特性的表）
        /// </summary>
        /// <param name="table"></param>
        private void ExportSimpleTable(string table)
        {
            // Copies rows under their existing ids, changing only profileid; used for tables whose
            // rows hold no ids that get remapped.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                string.Format("select * from `{0}` where profileid=@profileid", table));
            foreach (IHashObject o in curList)
            {
                // order is a reserved SQL word, so the key is renamed to the backquoted form that
                // the insert then uses as the column name.
                if (o.ContainsKey("order"))     // 如果字段名有order的，则修改为`order`
                {
                    o["`order`"] = o["order"];
                    o.Remove("order");
                }
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert(table, o);
            }
        }

        /// <summary>
        /// CAT_LoginUser
        /// </summary>
        private void ExportLoginUser()
        {
            // Copies non-deleted login users under their old ids. The old employee id is kept in
            // prevetypeid before etypeid is mapped, and a user whose employee was not copied
            // throws here. limit is a reserved word, so it is renamed to the backquoted form.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                "select * from `loginuser` where deleted=0 and profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["prevetypeid"] = o["etypeid"];
                o["etypeid"] = etypeChange[(ulong)o["etypeid"]];
                o["profileid"] = newProfile["id"];
                o["`limit`"] = o["limit"];
                o.Remove("limit");
                newProfileDbHelper.Insert("loginuser", o);
            }
        }

        /// <summary>
        /// CAT_ExoprtBaseInfoForbid
        /// </summary>
        private void ExoprtBaseInfoForbid()
        {
            // Copies the forbid rows under new ids. xtypeid points at a department when xtype is 1
            // and at a stock for any other xtype, so it is mapped through the matching table.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                "select * from `baseinfo_forbid` where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfile["id"];

                o["etypeid"] = etypeChange[(ulong)o["etypeid"]];
                if ((int)o["xtype"] == 1)
                {
                    o["xtypeid"] = departmentChange[(ulong)o["xtypeid"]];
                }
                else
                {
                    o["xtypeid"] = stockChange[(ulong)o["xtypeid"]];
                }

                newProfileDbHelper.Insert("baseinfo_forbid", o);
            }
        }

        /// <summary>
        /// ExportContactor
        /// </summary>
        private void ExportContactor()
        {
            // Contacts get new ids and the new profileid; no other column is remapped.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                "select * from `contactor` where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfile["id"];
                newProfileDbHelper.Insert("contactor", o);
            }
        }

        private void ExportGoodsStocksToIni()
        {
            // Turns the current stock into the new profile's opening stock: goodsstocks rows go
            // into inigoodsstocks and goodsstocks_detail rows into inigoodsstocks_detail, with
            // product and stock ids looked up directly, so a missing one throws.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                "select * from goodsstocks where profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfile["id"];
                o["ptypeid"] = ptypeChange[(ulong)o["ptypeid"]];
                o["ktypeid"] = stockChange[(ulong)o["ktypeid"]];
                newProfileDbHelper.Insert("inigoodsstocks", o);
            }

            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList detailInfo = dbHelper.Select(
                "select * from goodsstocks_detail where profileid=@profileid");

            foreach (IHashObject o in detailInfo)
            {

                o["profileid"] = newProfile["id"];
                o["ptypeid"] = ptypeChange[(ulong)o["ptypeid"]];
                o["ktypeid"] = stockChange[(ulong)o["ktypeid"]];

                // The three property values are mapped only when set; a zero or empty property
                // stays as it is.
                UpdateDataRef(o, "prop1", ptype_propvalueChange);
                UpdateDataRef(o, "prop2", ptype_propvalueChange);
                UpdateDataRef(o, "prop3", ptype_propvalueChange);

                newProfileDbHelper.Insert("inigoodsstocks_detail", o);

            }
        }

        

        /// <summary>
        /// 将往来单位中的累计应收(TTL00) 累计(APTTOTAL00)的初始值设置为原来的累计应收 累计应付,
        /// ，并将原来的累计应收和累计应付设置为0
        /// </summary>
        private void ExportBTypeApArTotalToIni()
        {
            // Reads btype back from the new database, so it must run after btype has been copied,
            // and it changes only leaf rows (sonnum 0). For example, artotal 300 and aptotal 120
            // become artotal00 300 and aptotal00 120, with both totals set to 0.
            newProfileDbHelper.AddParameter("@profileid", newProfile["id"]);
            IHashObjectList curList = newProfileDbHelper.Select(
                "select * from btype where deleted=0 and profileid=@profileid and sonnum=0");
            foreach (IHashObject o in curList)
            {
                o["artotal00"] = o["artotal"];
                o["artotal"] = 0.0;
                o["aptotal00"] = o["aptotal"];
                o["aptotal"] = 0.0;
                newProfileDbHelper.Update("btype", "id", o);
            }
        }

        /// <summary>
        /// 将账户账户表的余额结转到init00字段中（对收入、费用类型），
        /// 对于资产类，只将（1、2）
        /// </summary>
        private void ExportAccountTotalToIni()
        {
            // Applies the same carry-over as the handler overload, but as an update on leaf atype
            // rows already in the new database.
            newProfileDbHelper.AddParameter("@profileid", newProfile["id"]);
            IHashObjectList curList = newProfileDbHelper.Select(
                "select * from atype where deleted=0 and profileid=@profileid and sonnum=0");

            foreach (IHashObject o in curList)
            {
                for (int i = 0; i < 12; i++)
                {
                    o["ttl" + (i + 1).ToString("00")] = 0.0;
                }
                string subType = (o["typeid"] as string).Substring(0, 5);
                if(subType == "00003" || subType == "00004" || subType == "00005")
                {
                    o["total00"] = 0.0;
                }
                else
                {
                    o["total00"] = o["total"];
                }
                o["total"] = 0.0;
                newProfileDbHelper.Update("atype", "id", o);
            }
        }

        void ExportLendBorrowToIni(string Mode)
        {
            // For lend the two document types are 9 and 14, and the summed quantity and total are
            // negated. For borrow, or any other mode string, the types swap and the sign is kept.
            int dlyvchtype = Mode == "lend" ? 9 : 14;
            int dlycwvchtype = Mode == "lend" ? 14 : 9;

            // The ktypeid written to lendborrow00 differs by mode, so the union below reads back
            // only the old profile's opening rows of the same mode.
            ulong iniKTypeId = 9 == dlyvchtype ? 9999999999UL : 9999999998UL;
            String priceNegMul = 9 == dlyvchtype ? "* -1" : "";

            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@iniktypeid", iniKTypeId);
            // The inner query sums, per product and partner, the rows of the first type whose
            // header type is 1 plus those of the second type whose header type is 2. union all
            // adds the existing opening rows, and the outer group by merges everything into one
            // row per partner and product.
            IHashObjectList curList = dbHelper.Select(string.Format(
@"select btypeid, ptypeid,ifnull(sum(a.qty), 0) qty , ifnull(sum(a.total), 0) total from ( 
                (select a.btypeid,a.ptypeid,ifnull(sum(a.qty), 0){1} qty, ifnull(sum(a.total), 0){1} total 
                from dlyother a left join dlyndx b on a.Vchcode=b.Vchcode where 
                (a.Vchtype={0} and b.type = 1 or  a.vchtype={2} and b.type=2)
                and a.profileid=@profileid and b.profileid=@profileid group by a.ptypeid,a.btypeid) 
                union all (select btypeid,ptypeid,qty,total from lendborrow00 where profileid=@profileid and ktypeid=@iniktypeid
                ) ) a group by btypeid,ptypeid", dlyvchtype, priceNegMul, dlycwvchtype));

            foreach (IHashObject o in curList)
            {
                // Balances within 0.00000001 of zero are dropped, which also keeps the price
                // division below from dividing by zero.
                if (Math.Abs((decimal)o["qty"]) > (decimal)0.00000001)
                {
                    o["btypeid"] = btypeChange[(ulong)o["btypeid"]];
                    o["ptypeid"] = ptypeChange[(ulong)o["ptypeid"]];

                    o["id"] = DbHelper.NewCuid();
                    o["profileid"] = newProfile["id"];
                    o["ktypeid"] = iniKTypeId;
                    // The unit price is total over quantity; for example, qty -4 and total -10
                    // give price 2.5.
                    o["price"] = (decimal)o["total"] / (decimal)o["qty"];
                    newProfileDbHelper.Insert("lendborrow00", o);
                }
            }
        }

        /// <summary>
        /// 导出用户参数（单据类型、配置、系统数据）
        /// </summary>
        private void ExportUserConfig()
        {
            // vchtype, syscon and sysdata are copied unchanged first, so the update below can
            // reset the copied sysdata rows of the new profile.
            ExportSimpleTable("vchtype");
            ExportSimpleTable("syscon");
            ExportSimpleTable("sysdata");

            // In the new profile, profilestartdate becomes now and iniover becomes 0, so the
            // profile starts out unopened, and the three period settings are deleted.
            newProfileDbHelper.AddParameter("@profilestartdate", now);
            newProfileDbHelper.AddParameter("@profileid", newProfile["id"]);
            newProfileDbHelper.ExecuteNonQuerySQL(
            @"update sysdata set subvalue=@profilestartdate where 
                profileid=@profileid and subname='profilestartdate';update sysdata set subvalue=0 where
                profileid=@profileid and subname='iniover';delete from sysdata where (subname='period_startdate' 
                or subname='period' or subname='period_enddate') and profileid=@profileid");
        }


        /// <summary>
        /// 导出要货单和调拨申请单
        /// </summary>
        private void ExportGoodsWar()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Requisition rows keep their own ids; product and stock references are remapped, and
            // zero references are kept.
            IHashObjectList curList = dbHelper.Select(@"select * from goodswar where profileid=@profileid");
            
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "ktypeid", stockChange);

                newProfileDbHelper.Insert("goodswar", o);           
            }

        }

        /// <summary>
        /// update datafield with datachange, data value is not zero
        /// </summary>
        /// <param name="o"></param>
        /// <param name="field"></param>
        /// <param name="change"></param>
        void UpdateDataRef(IHashObject o, string field, Dictionary<ulong, ulong> change)
        {
            // Null, DBNull and zero mean there is no reference, and the field is left unchanged.
            // Any failure, whether a key missing from change or a value that is not a ulong, is
            // replaced by an exception naming the field, which aborts the run.
            try
            {
                object val = o[field];
                if (val != null && val != DBNull.Value && (ulong)val != 0)
                {
                    o[field] = change[(ulong)val];
                }
            }
            catch
            {
                throw new Exception(string.Format("字段【{0}】的数据有冗余，请与恒信软件联系处理！", field));
            }
        }

        /// <summary>
        /// update datafield with datachange, if not found in datachange, set the value to 0, data value is not zero
        /// </summary>
        /// <param name="o"></param>
        /// <param name="field"></param>
        /// <param name="change"></param>
        void UpdateDataRef_IngnoreInvalidData(IHashObject o, string field, Dictionary<ulong, ulong> change)
        {
            // Same mapping, but a failed lookup sets the field to 0 instead of failing, so the row
            // is kept without the link.
            try
            {
                UpdateDataRef(o, field, change);
            }
            catch
            {
                o[field] = (ulong)0;
            }
        }


        /// <summary>
        /// 导出草稿单
        /// 草稿单要导到普通单和订单两个表
        /// </summary>
        private void ExportDraft()
        {
            // 草稿普通单
            Dictionary<ulong, ulong> vchCodeChange = new Dictionary<ulong, ulong>();

            // Draft headers (draft 1) get new vchcodes, recorded in vchCodeChange so that the
            // draft lines and gathering rows below can follow them.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select(
                "select * from dlyndx where draft=1 and profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                ulong newVchCode = DbHelper.NewCuid();
                vchCodeChange[(ulong)o["vchcode"]] = newVchCode;

                o["vchcode"] = newVchCode;
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "btypeid", btypeChange);
                UpdateDataRef(o, "etypeid", etypeChange);
                UpdateDataRef(o, "ktypeid", stockChange);
                UpdateDataRef(o, "ktypeid2", stockChange);
                UpdateDataRef(o, "inputno", etypeChange);

                newProfileDbHelper.Insert("dlyndx", o);
            }

            // 草稿订单
            Dictionary<ulong, ulong> draftDlyOrderChange = new Dictionary<ulong, ulong>();

            dbHelper.AddParameter("@profileid", profileId);
            // Each bakdly row gets a new dlyorder and must point at a draft header copied above,
            // or the vchCodeChange lookup throws.
            curList = dbHelper.Select(
                "select * from bakdly where profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                ulong newDlyOrder = DbHelper.NewCuid();
                draftDlyOrderChange[(ulong)o["dlyorder"]] = newDlyOrder;

                o["dlyorder"] = newDlyOrder;
                o["vchcode"] = vchCodeChange[(ulong)o["vchcode"]];
                o["profileid"] = newProfileId;

                UpdateDataRef(o, "atypeid", atypeChange);
                UpdateDataRef(o, "btypeid", btypeChange);
                UpdateDataRef(o, "etypeid", etypeChange);
                UpdateDataRef(o, "ktypeid", stockChange);
                UpdateDataRef(o, "ktypeid2", stockChange);
                UpdateDataRef(o, "ptypeid", ptypeChange);

                // Order links use the maps filled by ExportOrderBill. Closed orders are not copied
                // and so are absent there, and such a link is set to 0 rather than failing.
                UpdateDataRef_IngnoreInvalidData(o, "ordercode", orderNdxChange);
                UpdateDataRef_IngnoreInvalidData(o, "orderdlycode", dlyOrderChange);
                
                newProfileDbHelper.Insert("bakdly", o);
            }

            // Only gathering rows with vchcode 0 are copied, and each gatheringvchcode must be a
            // draft copied above.
            dbHelper.AddParameter("@profileid", profileId);
            curList = dbHelper.Select(
                "select * from bakgathering where profileid=@profileid and vchcode=0");

            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["gatheringvchcode"] = vchCodeChange[(ulong)o["gatheringvchcode"]];
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "btypeid", btypeChange);

                newProfileDbHelper.Insert("bakgathering", o);

            }



            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList detailInfo = dbHelper.Select(
                "select * from bakdly_detail where profileid=@profileid");

            foreach (IHashObject o in detailInfo)
            {

                // Detail rows follow their parent through draftDlyOrderChange, so every one must
                // belong to a bakdly row copied above.
                o["dlyorder"] = draftDlyOrderChange[(ulong)o["dlyorder"]];

                o["profileid"] = newProfileId;

                UpdateDataRef(o, "prop1", ptype_propvalueChange);
                UpdateDataRef(o, "prop2", ptype_propvalueChange);
                UpdateDataRef(o, "prop3", ptype_propvalueChange);

                newProfileDbHelper.Insert("bakdly_detail", o);

            }
        }

        /// <summary>
        /// 删除年结存旧账套
        /// </summary>
        private void DeleteBeginProcedProfile(ProfileHelper profileHelper)
        {
            // The chain is walked again here, and below the limit nothing is deleted. For example,
            // with the current profile preceded by four others, procedProfileNum is 4 and the
            // oldest is deleted through the connection chosen in CheckBeginProcAndExecute.
            beginProcedProfile = GetBeginProcedProfile(out procedProfileNum);
            if (procedProfileNum < CYearProcProfileLimit)
            {
                return;
            }
            ProfileUtils.DeleteProfile(beginProcedDbHelper, masterDbHelper, (ulong)beginProcedProfile["id"]);
        }

        
        private void ExportPriceTrack()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Price-tracking rows keep their ids and have partner and product remapped.
            IHashObjectList curList = dbHelper.Select("select * from price where profileid=@profileid");
			
			foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "btypeid", btypeChange);
                UpdateDataRef(o, "ptypeid", ptypeChange);

                newProfileDbHelper.Insert("price", o);
            }
        }

        private void ExportAssUnitInfo(string table)
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Shared by unitprice and vchlastunit, which need only ptypeid remapped; the table
            // name is inserted into the query text in backquotes.
            IHashObjectList curList = dbHelper.Select("select * from `" + table + "` where profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                

                newProfileDbHelper.Insert(table, o);
            }
        }


        private void ExportPTypeSku()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // SKU rows get new ids, and their three property values are mapped through
            // ptype_propvalueChange, which must already be filled.
            IHashObjectList curList = dbHelper.Select("select * from `ptype_sku` where profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "prop1", ptype_propvalueChange);
                UpdateDataRef(o, "prop2", ptype_propvalueChange);
                UpdateDataRef(o, "prop3", ptype_propvalueChange);
                

                newProfileDbHelper.Insert("ptype_sku", o);
            }
        }

        /// <summary>
        /// 导出查询组合，仅支持账户查询组合
        /// </summary>
        private void ExportMyQuery()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Detail rows are read joined with groupmain to learn each group's kind. Main rows are
            // then copied under new ids, and the details follow through ids.
            IHashObjectList curList = dbHelper.Select(
@"select d.*,m.kind from groupdetail d 
                  left join groupmain m on d.groupid=m.id 
                  where d.profileid=@profileid and m.profileid=@profileid");
            Dictionary<ulong, ulong> ids = new Dictionary<ulong, ulong>();

            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList main = dbHelper.Select("select * from groupmain where profileid=@profileid");
			
            //导出主表
            foreach (IHashObject o in main)
            {
                ulong newId = DbHelper.NewCuid();
                ids.Add((ulong)o["id"], newId);
                o["profileid"] = newProfileId;
                o["id"] = newId;
                
                UpdateDataRef(o, "etypeid", etypeChange);

                newProfileDbHelper.Insert("groupmain", o);
            }

            //导出从表
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "groupid", ids);
                UpdateDataRef(o, "etypeid", etypeChange);
                // kind is compared in upper case, so a is accepted too. Any kind other than A
                // throws and aborts the whole run.
                string kind = ((string)o["kind"]).ToUpper();
                if (kind == "A")
                    UpdateDataRef(o, "typeid", atypeChange);
                else
                    throw new Exception("除了类型A外，其他暂时没有实现！");
                // kind came from the join, not from groupdetail, so it is removed before the
                // insert.
                o.Remove("kind");
                newProfileDbHelper.Insert("groupdetail", o);
            }
        }
		
		/// <summary>
        /// 导出VIP卡相关
        /// </summary>
        private void ExportVIPCards()
        {
            // Card types are copied first, so their map can feed the automatic discounts and the
            // cards; the cards are copied before the t_vipglyph rows that refer to them by cardid.
            Dictionary<ulong, ulong> vipCardTypeChange = new Dictionary<ulong, ulong>();
            //卡类型 
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from vipcardtypes where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                ulong newCardTypeId = DbHelper.NewCuid();
                vipCardTypeChange.Add((ulong)o["cardtypeid"], newCardTypeId);
                o["cardtypeid"] = newCardTypeId;
                o["profileid"] = newProfileId;

                newProfileDbHelper.Insert("vipcardtypes", o);
            }

            //卡类型自动折扣
            dbHelper.AddParameter("@profileid", profileId);
            curList = dbHelper.Select("select * from vipcardautodiscounts where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                o["autoid"] = DbHelper.NewCuid();
                UpdateDataRef(o, "cardtypeid", vipCardTypeChange);

                newProfileDbHelper.Insert("vipcardautodiscounts", o);
            }

            Dictionary<ulong, ulong> vipCardChange = new Dictionary<ulong, ulong>();
            //VIP卡
            dbHelper.AddParameter("@profileid", profileId);
            curList = dbHelper.Select("select * from vipcards where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                ulong newCardId = DbHelper.NewCuid();
                vipCardChange.Add((ulong)o["cardid"], newCardId);
                
                o["profileid"] = newProfileId;
                o["cardid"] = newCardId;
                UpdateDataRef(o, "cardtypeid", vipCardTypeChange);
                UpdateDataRef(o, "btypeid", btypeChange);
                newProfileDbHelper.Insert("vipcards", o);
            }

            //VIP卡可用范围
            dbHelper.AddParameter("@profileid", profileId);
            curList = dbHelper.Select("select * from t_vipglyph where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "cardid", vipCardChange);

                newProfileDbHelper.Insert("t_vipglyph", o);
            }
        }

        private void ExportCommissionToIni()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Copies commission into inicommission with the per-unit tax recomputed as taxtotal
            // over qty, rounded to four places. For example, 10 over 3 gives 3.3333, and
            // decimal.Round sends a midpoint to the even digit.
            IHashObjectList curList = dbHelper.Select("select * from commission where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "btypeid", btypeChange);
                o["profileid"] = newProfileId;

                // Rows with qty 0 keep their stored tax rather than dividing by zero.
                if ((decimal)o["qty"] != 0)
                {
                    o["tax"] = decimal.Round((decimal)o["taxtotal"] / (decimal)o["qty"], 4);
                }

                newProfileDbHelper.Insert("inicommission", o);
            }

            dbHelper.AddParameter("@profileid", profileId);
            // Detail rows go into inicommission_detail under their old ids, with products,
            // partners and the three property values remapped.
            curList = dbHelper.Select("select * from commission_detail where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "btypeid", btypeChange);

                UpdateDataRef(o, "prop1", ptype_propvalueChange);
                UpdateDataRef(o, "prop2", ptype_propvalueChange);
                UpdateDataRef(o, "prop3", ptype_propvalueChange);
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("inicommission_detail", o);
            }
        }

        

        /// <summary>
        /// 促销方案
        /// </summary>
        private void ExportPromotionBill()
        {
            // Option 2 copies no promotion documents.
            if (promotionBillOption == 2)
                return;
            IHashObjectList ndx = null;
            IHashObjectList dly = null;
            IHashObjectList plan = null;
            if (promotionBillOption == 0)
            {
                dbHelper.AddParameter("@profileid", profileId);
                ndx = dbHelper.Select("select * from promondx where profileid=@profileid");

                dbHelper.AddParameter("@profileid", profileId);
                dly = dbHelper.Select("select * from promodly where profileid=@profileid");

                dbHelper.AddParameter("@profileid", profileId);
                plan = dbHelper.Select("select * from promoplan where profileid=@profileid");
            }
            else if (promotionBillOption == 1)
            {
                // Option 1 leaves out headers with status 1 whose promoenddate is before the
                // database server's current date. Lines and plans are picked by the vchcodes of
                // the headers that are kept.
                string where = @" where profileid=@profileid and not (status=1 and curdate()>promoenddate) ";

                dbHelper.AddParameter("@profileid", profileId);
                ndx = dbHelper.Select(string.Format("select * from promondx {0}", where));

                dbHelper.AddParameter("@profileid", profileId);
                dly = dbHelper.Select(String.Format(@"select * from promodly where vchcode in 
                    (select vchcode from promondx {0})", where));

                dbHelper.AddParameter("@profileid", profileId);
                plan = dbHelper.Select(String.Format(@"select * from promoplan where vchcode in 
                    (select vchcode from promondx {0})", where));
            }

            // New vchcodes are recorded so that lines and plans can follow their header; the
            // header's six employee references are all mapped through etypeChange.
            Dictionary<ulong, ulong> vchCodeChange = new Dictionary<ulong, ulong>();
            foreach (IHashObject o in ndx)
            {
                ulong newid = DbHelper.NewCuid();
                vchCodeChange.Add((ulong)o["vchcode"], newid);
                o["profileid"] = newProfileId;
                o["vchcode"] = newid;
                UpdateDataRef(o, "btypeid", btypeChange);
                UpdateDataRef(o, "ktypeid", stockChange);
                UpdateDataRef(o, "etypeid", etypeChange);
                UpdateDataRef(o, "inputno", etypeChange);
                UpdateDataRef(o, "auditno", etypeChange);
                UpdateDataRef(o, "unauditno", etypeChange);
                UpdateDataRef(o, "stopno", etypeChange);
                UpdateDataRef(o, "unstopno", etypeChange);
                newProfileDbHelper.Insert("promondx", o);
            }

            foreach (IHashObject o in dly)
            {
                o["dlyorder"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "vchcode", vchCodeChange);
                UpdateDataRef(o, "ptypeid", ptypeChange);
                newProfileDbHelper.Insert("promodly", o);
            }

            foreach (IHashObject o in plan)
            {
                o["promoplanid"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "vchcode", vchCodeChange);
                UpdateDataRef(o, "ktypeid", stockChange);
                UpdateDataRef(o, "btypeid", btypeChange);
                newProfileDbHelper.Insert("promoplan", o);
            }
        }

        /// <summary>
        /// 订单登记
        /// </summary>
        private void ExportOrderBill()
        {
            // Only open orders, with UserOver 0 and OrderOver 0, are copied; their lines and line
            // details are found through nested subqueries. Headers, lines and details are written
            // in that order, and each level maps its parent through the map the level above
            // filled.
            orderNdxChange = new Dictionary<ulong, ulong>();
            dlyOrderChange = new Dictionary<ulong, ulong>();

            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList ndx = dbHelper.Select(
                "select * from dlyndxorder where UserOver=0 and OrderOver=0 and profileid=@profileid");

            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList dly = dbHelper.Select(@"select * from bakdlyorder 
                                                                             where profileid=@profileid 
                                                                                  and vchcode in (select vchcode from dlyndxorder where UserOver=0 and OrderOver=0 and profileid=@profileid)");

            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList dlyDetail = dbHelper.Select(
                    @"select * from bakdlyorder_detail 
                                                                             where profileid=@profileid 
                                                                                  and dlyorder in (select dlyorder from bakdlyorder 
                                                                             where profileid=@profileid 
                                                                                  and vchcode in (select vchcode from dlyndxorder where UserOver=0 and OrderOver=0 and profileid=@profileid))");


            foreach (HashObject o in ndx)
            {
                ulong vchcode = DbHelper.NewCuid();
                orderNdxChange.Add(o.GetValue<ulong>("vchcode"), vchcode);
                o["vchcode"] = vchcode;
                o["btypeid"] = btypeChange[o.GetValue<ulong>("btypeid")];
                // An etypeid of 0 stays 0. Partner, stock and inputno are looked up directly and
                // throw when absent.
                o["etypeid"] = o.GetValue<ulong>("etypeid") == 0 ? 0 : etypeChange[o.GetValue<ulong>("etypeid")];
                o["ktypeid"] = stockChange[o.GetValue<ulong>("ktypeid")];
                o["inputno"] = etypeChange[o.GetValue<ulong>("inputno")];
                o["profileid"] = newProfileId;
                // This insert goes through newProfileDbHelper, the new set's connection, as the
                // other exports do.
                newProfileDbHelper.Insert("dlyndxorder", o);
            }

            foreach (HashObject o in dly)
            {
                o["vchcode"] = orderNdxChange[o.GetValue<ulong>("vchcode")];
                ulong dlyorder = DbHelper.NewCuid();
                dlyOrderChange.Add(o.GetValue<ulong>("dlyorder"), dlyorder);
                o["dlyorder"] = dlyorder;
               o["btypeid"] = btypeChange[o.GetValue<ulong>("btypeid")];
                // Lines map etypeid the same way, letting 0 through, while partner, stock and
                // product must all be present in their maps.
                o["etypeid"] = o.GetValue<ulong>("etypeid") == 0 ? 0 : etypeChange[o.GetValue<ulong>("etypeid")];
                o["ktypeid"] = stockChange[o.GetValue<ulong>("ktypeid")];
                o["ptypeid"] = ptypeChange[o.GetValue<ulong>("ptypeid")];
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("bakdlyorder", o);
            }

            foreach (HashObject o in dlyDetail)
            {
                // Details follow their line through dlyOrderChange; property values go through
                // UpdateDataRef, so empty ones stay as they are.
                o["dlyorder"] = dlyOrderChange[o.GetValue<ulong>("dlyorder")];
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "prop1", ptype_propvalueChange);
                UpdateDataRef(o, "prop2", ptype_propvalueChange);
                UpdateDataRef(o, "prop3", ptype_propvalueChange);
                newProfileDbHelper.Insert("bakdlyorder_detail", o);
            }
        }
        
        /// <summary>
        /// Handler for btype rows; it maps areatypeid, so areatype must be exported before btype.
        /// </summary>
        void UpdateBType_AreaTypeId(IHashObject o)
        {
            UpdateDataRef(o, "areatypeid", areatypeChange);
        }

        /// <summary>
        /// Handler for employee rows; it maps deptid, so department must be exported first.
        /// </summary>
        void UpdateEmployee_DeptId(IHashObject o)
        {
            UpdateDataRef(o, "deptid", departmentChange);
        }

        /// <summary>
        /// Export Product Prop, ptype_prop
        /// </summary>
        private void ExportPType_Prop()
        {
            // Property definitions keep their ids; only profileid changes.
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from ptype_prop where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("ptype_prop", o);
            }
        }

        private void UpdatePTypeId(IHashObject o)
        {
            UpdateDataRef(o, "ptypeid", ptypeChange);
        }

        /// <summary>
		/// 属性（属性值）
        /// Export Product Prop Value
        /// </summary>
        /// <returns>Mapping from old to new</returns>
        private Dictionary<ulong, ulong> ExportPType_PropValue()
        {
            // Uses the indexer, so a repeated old id overwrites its entry instead of throwing as
            // Add would.
            Dictionary<ulong, ulong> ids = new Dictionary<ulong, ulong>();
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from ptype_propvalue where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                ulong newId = DbHelper.NewCuid();
                ids[(ulong)o["id"]] = newId;
                o["id"] = newId;
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                newProfileDbHelper.Insert("ptype_propvalue", o);
            }

            return ids;
        }

        private void Exportptype_taobaovalue()
        {
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from ptype_taobaovalue where profileid=@profileid");

            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("ptype_taobaovalue", o);
            }
        }

        private void ExportPType_PTypePropValues()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // The value column holds a property value id and is mapped through
            // ptype_propvalueChange.
            IHashObjectList curList = dbHelper.Select("select * from ptype_ptypepropvalues where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "value", ptype_propvalueChange);

                newProfileDbHelper.Insert("ptype_ptypepropvalues", o);
            }
        }

        /// <summary>
        /// Export Product Prop, ptype_prop
        /// </summary>
        private void Exportptype_taobaoProp()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Rows get new ids; no reference in them is remapped.
            IHashObjectList curList = dbHelper.Select("select * from ptype_prop_taobaoprop where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("ptype_prop_taobaoprop", o);
            }
        }

        private Dictionary<ulong, ulong> ExportPType_Suite()
        {
            Dictionary<ulong, ulong> ids = new Dictionary<ulong, ulong>();
            dbHelper.AddParameter("@profileid", profileId);
            // Builds the suite map the same way as property values, with repeated ids overwriting
            // rather than throwing.
            IHashObjectList curList = dbHelper.Select("select * from ptype_suite where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                ulong newId = DbHelper.NewCuid();
                ids[(ulong)o["id"]] = newId;
                o["id"] = newId;
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("ptype_suite", o);
            }

            return ids;
        }

        private void ExportPType_SuiteDetail()
        {
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from ptype_suitedetail where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "suiteid", ptype_suiteChange);
                newProfileDbHelper.Insert("ptype_suitedetail", o);
            }
        }

        private void ExportPType_Relation()
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Relation rows refer to products, suites and shops, so ExportEShop and
            // ExportPType_Suite must already have run.
            IHashObjectList curList = dbHelper.Select("select * from ptype_relation where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "ptypeid", ptypeChange);
                UpdateDataRef(o, "suiteid", ptype_suiteChange);
                UpdateDataRef(o, "eshopid", eshopChange);
                newProfileDbHelper.Insert("ptype_relation", o);
            }
        }

        private void ExportPType_TaobaoClass()
        {
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from ptype_taobaoclass where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                newProfileDbHelper.Insert("ptype_taobaoclass", o);
            }
        }

        /// <summary>
        /// Export EShop
        /// </summary>
        /// <returns>Mapping from old to new</returns>
        private Dictionary<ulong, ulong> ExportEShop()
        {
            Dictionary<ulong, ulong> ids = new Dictionary<ulong, ulong>();
            dbHelper.AddParameter("@profileid", profileId);
            // Non-deleted shops get new ids; their account, stock, partner and freight-partner
            // references are remapped, so the base-info maps must be filled first.
            IHashObjectList curList = dbHelper.Select("select * from eshop where profileid=@profileid and deleted=0");
            foreach (IHashObject o in curList)
            {
                ulong newId = DbHelper.NewCuid();
                ids.Add((ulong)o["id"], newId);
                o["id"] = newId;
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "shopatypeid", atypeChange);
                UpdateDataRef(o, "shopktypeid", stockChange);
                UpdateDataRef(o, "shopbtypeid", btypeChange);
                UpdateDataRef(o, "shopfreightid", btypeChange);
                newProfileDbHelper.Insert("eshop", o);
            }

            return ids;
        }

        //卖家包邮与运费
        private void ExportFreightFeeConfig()
        {
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList curList = dbHelper.Select("select * from freightfee_config where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "btypeid", btypeChange);
                newProfileDbHelper.Insert("freightfee_config", o);
            }

            // Config rows keep their ids, while configdetail rows get new ones; both have their
            // partner remapped.
            dbHelper.AddParameter("@profileid", profileId);
            curList = dbHelper.Select("select * from freightfee_configdetail where profileid=@profileid");
            foreach (IHashObject o in curList)
            {
                o["id"] = DbHelper.NewCuid();
                o["profileid"] = newProfileId;
                UpdateDataRef(o, "btypeid", btypeChange);
                newProfileDbHelper.Insert("freightfee_configdetail", o);
            }
        }

        /// <summary>
        /// Per-row hook run by ExportBaseInfoTable after id and profileid are replaced and before
        /// the insert.
        /// </summary>
        private delegate void ExportBaseInfoHandler(IHashObject o);

        private void InternalExecute()
        {
            // 导出基本信息
            areatypeChange = ExportBaseInfoTable("areatype");
            // areatype and department come before btype and employee because those tables'
            // handlers map areatypeid and deptid. stock and ptype come before every table that
            // refers to them.
            departmentChange  = ExportBaseInfoTable("department");
            stockChange       = ExportBaseInfoTable("stock");
            ptypeChange       = ExportBaseInfoTable("ptype");
            btypeChange       = ExportBaseInfoTable("btype", UpdateBType_AreaTypeId);
            etypeChange       = ExportBaseInfoTable("employee", UpdateEmployee_DeptId);
            // The atype handler resets the balances as each account is copied.
            atypeChange       = ExportBaseInfoTable("atype", ExportAccountTotalToIni);

            // 导出网店
            eshopChange       = ExportEShop();
         
            // Needs the employee, department and stock maps filled above.
            ExoprtBaseInfoForbid();
            
            //导出属性
            ExportPType_Prop();
            // Property values must be mapped before product property values, SKUs and every detail
            // table with prop1 to prop3.
            ptype_propvalueChange = ExportPType_PropValue();
            ExportPType_PTypePropValues();
            ExportPType_TaobaoClass();
            Exportptype_taobaovalue();
            Exportptype_taobaoProp();
            ExportPTypeSku();

            //卖家包邮与运费
            ExportFreightFeeConfig();

            //导出组合
            ptype_suiteChange = ExportPType_Suite();
            ExportPType_SuiteDetail();
            ExportPType_Relation();

            //导出订单
            ExportOrderBill();

            // Drafts come after ExportOrderBill because their lines read orderNdxChange and
            // dlyOrderChange.
            if (exportDraft)
                ExportDraft();

            // 导出操作员
            ExportLoginUser();
            ExportContactor();
            // 导出用户数据
            ExportUserConfig();
            //导出要货单和申请单
            ExportGoodsWar();

            // 导出初始化信息
            // * 库存
            ExportGoodsStocksToIni();
            // * 应收应付
            ExportBTypeApArTotalToIni();
            // * 往来余额
            ExportLendBorrowToIni("lend");
            // Lend and borrow balances are exported separately, each under its own ktypeid.
            ExportLendBorrowToIni("borrow");

            //导出提成方案
            ExportCommissionToIni();
            //导出VIP折扣卡
            ExportVIPCards();
            //导出促销单
            ExportPromotionBill();
            
            //导出我的查询组合
            ExportMyQuery();

            // These exports need only ptypeChange, and price tracking also needs btypeChange.
            ExportAssUnitInfo("unitprice");

            ExportAssUnitInfo("vchlastunit");

            //导出价格跟踪
            ExportPriceTrack();

            // 新账套开始日期为原账套结束日期
            profileHelper.SetProfileStartDate((ulong)newProfile["id"], now);
            // The old profile ends, and the new one starts, at the same instant now.
            profileHelper.SetProfileEndDate(profileId, now);

            //将旧账套的账套编号放入新账套的前账套编号中。
            masterDbHelper.AddParameter("@id", newProfileId);
            // The master record of the new profile points back to the old one;
            // GetBeginProcedProfile walks these links.
            masterDbHelper.AddParameter("prevprofileid", profileId);
            masterDbHelper.ExecuteNonQuerySQL(
                @"update profile set prevprofileid=@prevprofileid where id=@id");
           
            // 设置旧账套名称
            profileHelper.SetProfileName(profileId, newProfileName);
            // The old profile is marked YearProced, so CheckCanExecute refuses another run on it.
            AppUtils.SetProfileState(dbHelper, ProfileState.YearProced);

            // 切换到新账户
            ProfileSwitchHelper switchHelper = new ProfileSwitchHelper(newProfileDbHelper, masterDbHelper);
            // The session moves to the new profile under the copy of the logged-in employee;
            // LoginUserId must be an exported employee id, or the lookup throws.
            switchHelper.SwitchTo((ulong)newProfile["id"], etypeChange[(ulong)AppUtils.CurrentSession["LoginUserId"]]);

            // The new profile is set to Normal, the state CheckCanExecute requires for the next
            // year-end run.
            AppUtils.SetProfileState(newProfileDbHelper, ProfileState.Normal);
            //自动完成开账
            if (autoIniOver)
            {
                //设置开账
                IniOverHelper iniOverHelper = new IniOverHelper(newProfileDbHelper);
                // Runs only when autoIniOver was requested; it opens the new profile at the same
                // timestamp now.
                iniOverHelper.SetIniOver(true, now, true);
            }

            // Deleting the oldest profile comes last, after the new one is complete.
            DeleteBeginProcedProfile(profileHelper);
        }


        private void CheckBeginProcAndExecute()
        {
            // When the chain has reached the limit, this picks a connection to the oldest
            // profile's database before the copy. If that database is shared with the current or
            // the new profile, that connection is reused and the deletion joins its transaction;
            // otherwise a new connection is opened, and its transaction wraps InternalExecute.
            beginProcedProfile = GetBeginProcedProfile(out procedProfileNum);
            if (procedProfileNum >= CYearProcProfileLimit)
            {
                bool newTransaction = false;
                if (ProfileUtils.ProfileDbEqual(beginProcedProfile, currentProfile))
                    beginProcedDbHelper = dbHelper;
                else if (ProfileUtils.ProfileDbEqual(beginProcedProfile, newProfile))
                    beginProcedDbHelper = newProfileDbHelper;
                else
                {
                    beginProcedDbHelper = profileHelper.CreateProfileDbHelper(beginProcedProfile);
                    newTransaction = true;
                }

                if (newTransaction)
                {
                    using (beginProcedDbHelper)
                    {
                        beginProcedDbHelper.BeginTransaction();
                        try
                        {
                            InternalExecute();
                            // That transaction is committed only after the whole copy, including
                            // the deletion, has succeeded.
                            beginProcedDbHelper.CommitTransaction();
                        }
                        catch
                        {
                            // On failure the oldest profile's changes are rolled back and the
                            // error is rethrown for the outer transactions to roll back too.
                            beginProcedDbHelper.RollbackTransaction();
                            throw;
                        }
                    }
                }
                else
                {
                    InternalExecute();
                }
            }
            else
            {
                InternalExecute();
            }
        }


        private void YearProc()
        {
            // The profile helper works on the master connection that Execute opened, so the new
            // record joins the master transaction.
            profileHelper =new ProfileHelper(masterDbHelper);
            // 创建账套记录，添加后会自动创建账套数据库
            newProfile = profileHelper.AddProfileRecord("" + "默认帐套", AppUtils.GetCompanyId());    // 默认名
            // The new profile's id is kept for every copied row's profileid.
            newProfileId = (ulong)newProfile["id"];

             currentProfile = profileHelper.QueryProfile(profileId);

            // A missing startdate on the old profile record is filled from its profilestartdate
            // setting; DateTime.Parse throws on text it cannot read as a date, which aborts the
            // run.
            if (currentProfile["startdate"] == null || currentProfile["startdate"] == DBNull.Value)
            {
                dbHelper.AddParameter("@profileid", profileId);
                IHashObject profileStartDate = dbHelper.SelectSingleRow(
                    "select subvalue from sysdata where subname='profilestartdate' and profileid=@profileid");
                HashObject profileUpd = new HashObject();
                profileUpd["id"] = profileId;
                profileUpd["startdate"] = DateTime.Parse(profileStartDate["subvalue"] as string);
                masterDbHelper.Update("profile", "id", profileUpd);
            }



            dbHelper.AddParameter("@profileid", profileId);
            // Any shop order that was sent (sendstatus above 0 and not discarded), or any refund,
            // with postid 0 or 1 blocks the run. limit 1 in each branch stops each search at its
            // first match.
            IHashObject orderData =  dbHelper.SelectFirstRow(@"select 1 from dlyndx_eshoporder_send where profileid=@profileid and discarded=0 and (sendstatus>0 and  postid<=1) limit 1
                    union all
                    select 1 from dlyndx_eshoporder_refund where profileid=@profileid and postid<=1 limit 1");
            if (orderData != null)
            {
                throw new Exception("网店订单审核后，必须发货、结存后才能年结存，请处理完成后再操作！");
            }
            
            
            // 下面的过程需要在一个事务中完成
            if (ProfileUtils.ProfileDbEqual(currentProfile, newProfile))
            {
                // When both profiles share a database, the new profile's writes go through
                // dbHelper and so join the transaction Execute opened.
                newProfileDbHelper = dbHelper;
                CheckBeginProcAndExecute();
            }
            else
            {
                // Otherwise a separate connection and transaction are used, committed only after
                // the whole copy succeeds; the using block disposes the connection either way.
                using (newProfileDbHelper = profileHelper.CreateProfileDbHelper(newProfile))
                {
                    newProfileDbHelper.BeginTransaction();
                    try
                    {
                        CheckBeginProcAndExecute();
                        newProfileDbHelper.CommitTransaction();
                    }
                    catch
                    {
                        newProfileDbHelper.RollbackTransaction();
                        throw;
                    }
                }
            }
        }

        public IHashObject GetBeginProcedProfile(out int allProcedNum)
        {
            // Follows the prevprofileid links back from the current profile on its own master
            // connection, counting the steps, and returns the oldest profile reached, or null with
            // count 0. For example, with three predecessors A, B and C, it returns A and 3.
            using (DbHelper masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                ProfileHelper profileHelper = new ProfileHelper(masterDbHelper);
                ulong currentProfileId = profileId;
                IHashObject beginProcedProfile = null;
                IHashObject prevProfile = profileHelper.GetPrevProfile(currentProfileId);

                allProcedNum = 0;
                while (prevProfile != null)
                {
                    currentProfileId = (ulong)prevProfile["id"];
                    allProcedNum += 1;
                    beginProcedProfile = prevProfile;
                    prevProfile = profileHelper.GetPrevProfile(currentProfileId);
                }

                return beginProcedProfile;
            }
        }

        private void CheckCanExecute()
        {
            // Refuses the run unless the profile may be modified, the user holds the year-end
            // right, the profile has been opened and its state is Normal, so a profile already
            // processed or being processed is rejected.
            AppUtils.CheckProfileCanModify(dbHelper);

            UserLimitPower.CheckLoginUserPower(LimitName.YearProc, LimitAction.ViewOrExecute);

            //只有开账过的才能年结存
            if (!AppUtils.Iniover(dbHelper) )
            {
                throw new Exception("当前账套还未开账，不能年结存！");
            }

            if(AppUtils.GetProfileState(dbHelper) != ProfileState.Normal)
            {
                throw new Exception("当前账套已年结存，或正在年结存！");
            }
        }

        //
        // 算法
        //
        /**
         * 根据当前账套，创建基本信息的关系映射表。
         * 遍历当前账套对应的其他数据表（凡是有profileId的数据表），根据关系映射表进行替换
         * 将替换后的数据插入到新账套数据库中。 
         */
        public void Execute(string profileName)
        {
            // The old profile's transaction is opened first and committed last, after the master
            // transaction.
            dbHelper.BeginTransaction();

            IHashObject currentSessionBackup;
            // The master connection is stored in the field for the helpers and disposed by the
            // using block when Execute leaves.
            using (DbHelper useMasterDbHelper = masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                //备份当前账套会话
                currentSessionBackup = ProfileUtils.SaveCurrentProfileSession();
                masterDbHelper.BeginTransaction();
                CheckCanExecute();
                try
                {
                    newProfileName = profileName;
                    // The state is set before the copy and reset to Normal in the catch block if
                    // the copy fails.
                    AppUtils.SetProfileState(dbHelper, ProfileState.YearProcing);

                    YearProc();

                    masterDbHelper.CommitTransaction();
                    dbHelper.CommitTransaction();
                }
                catch(Exception ex)
                {
                    // Both transactions are rolled back, master first, and then the session and
                    // the state are restored. If that restore fails, a new exception warning that
                    // the profile may be unusable takes the place of the original error.
                    masterDbHelper.RollbackTransaction();
                    dbHelper.RollbackTransaction();

                    try
                    {
                        ProfileUtils.RestoreCurrentProfileSession(currentSessionBackup);
                        AppUtils.SetProfileState(dbHelper, ProfileState.Normal);
                    }
                    catch 
                    {
                        throw new Exception("年结存过程中发生严重的不可恢复错误，可能导致账套不能使用，请联系恒信软件公司为您修复数据！");
                    }
                    // Otherwise the original error is logged and rethrown unchanged.
                    Log.Info("dddd",ex);
                    throw;
                }
            }
        }
    }
}
