/*
 * Runs the gathering bill page and its posting logic. GatheringBill builds page state on top of
 * AccountBill. Its web methods run inside a DbHelper transaction that commits on success and rolls
 * back and rethrows on any exception. GatheringBill_AccountBillHelper loads and writes the bill.
 * Besides the detail rows it writes a balancing row on account 0000100005 and, when the system
 * balance mode is Bill, per-bill allocation rows in gatheringdly, or in bakgathering for drafts.
 * Allocations are read back against dlyndx rows and the btype opening receivable, which appears as
 * a pseudo-bill with vchcode 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.Common;
using Carpa.Web.Ajax;
using Narnia.EShop;
using Narnia.Desktop;

namespace Narnia.Bill
{

     [NeedLogin]
     public class GatheringBill : AccountBill
     {
         /// <summary>
         /// Reads bill and mode from Context, so base.Initialize must run first to put them there.
         /// </summary>
         public override void Initialize()
         {
             base.Initialize();
             Context["orderPayment"] = false;
             IHashObject bill = (IHashObject)Context["bill"];

             string mode = (string)Context["mode"];
             ulong fromOrderCode = DbHelper.ParseCuid(Request["FromOrderCode"]);
             // When gatheringMode is 0, canBalance also needs the bill's dlytype to be 0.
             // Otherwise only the profile-modify check applies.
             if (AppUtils.GetSysData<int>(DbHelper, "gatheringMode", "0") == 0) //单据结算模式下，联系人为供应商时方可调整预收款
                 Context["canBalance"] = AppUtils.ProfileCanModify(DbHelper) && AppUtils.FetchValue<int>(bill, "dlytype", 0) == 0;
             else
                 Context["canBalance"] = AppUtils.ProfileCanModify(DbHelper);

             // Only a new bill opened with a nonzero FromOrderCode is prefilled from that order;
             // the order's fields are written into the same bill object already stored in Context.
             if (mode == "New" && fromOrderCode != 0)
             {
                 Context["orderPayment"] = false;
                 GatheringBill_AccountBillHelper helper = new GatheringBill_AccountBillHelper(DbHelper);
                 helper.CreateFromOrder(fromOrderCode, bill);
             }
             Context["gridReadOnly"] = false;
             Context["alwaysHintSave"] = false;
             bool DeleteDraft = Convert.ToBoolean(Request["DeleteDraft"]);
             // A draft opened with DeleteDraft=true has its stored draft removed at once. The grid
             // is then made read-only and the page always prompts to save, since the bill now
             // exists only in the browser.
             if (bill.GetValue<bool>("draft") && DeleteDraft)
             {
                 ulong vchcode = bill.GetValue<ulong>("vchcode");
                 BillUtils.DeleteDraft(DbHelper, vchcode);
                 Context["gridReadOnly"] = true;
                 Context["alwaysHintSave"] = true;
             }
             int clientHeight = Context.GetClientHeight(555);

             // The grid height follows the client height. If GetClientHeight returns 555, the grid
             // gets 410, or 262 in bill balance mode where the allocation area needs room.
             Context["gridHeight"] = clientHeight - 145;

             bool billBalance = SysData.BalanceMode == BalanceMode.Bill;
             Context["billBalance"] = billBalance;
             //按帐单结算 要小一些
             if (billBalance)
                 Context["gridHeight"] = clientHeight - 293;

             Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
             Context["Op_IsShowPreference"] = ProductController.SupportOp(ProductOp.SalePreferential);
             Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);
             Context["Op_VersionT5"] = ProductController.SupportOp(ProductOp.EShopOp);

         }

        

         /// <summary>
         /// Makes the base AccountBill logic use the gathering helper below for loading and saving.
         /// </summary>
         protected override AccountBillHelper GetHelper(DbHelper dbHelper)
         {
             return new GatheringBill_AccountBillHelper(dbHelper);
         }

         /// <summary>
         /// 装载未收款记录
         /// </summary>
         /// <param name="btypeid"></param>
         /// <returns></returns>
         [WebMethod]
         public IHashObjectList LoadUngatheringBills(ulong btypeid)
         {
             GatheringBill_AccountBillHelper helper = new GatheringBill_AccountBillHelper(DbHelper);
             return helper.LoadUngatheringBills(btypeid);
         }

        

         
         /// <summary>
         /// 重新分配预收款方法
         /// 1、掉整张 单据重新结算的方法  红冲单据 然后删除 收款分配记录 ，重心从帐单Grid装载数据
         /// 2、同时要冲销掉充分分配的预收款 
         /// </summary>
         /// <param name="vchcode">收款单编号</param>
         /// <param name="btypeid">往来单位编号</param>
         /// <returns></returns>
         [WebMethod]
         public IHashObjectList ReBalance(ulong vchcode, ulong btypeid)
         {
             // Every step below shares one transaction. A failure in the red-word, the remain
             // restore, the deletion or the reload leaves no partial change.
             DbHelper.BeginTransaction();
             try
             {
                 BillUtils.CheckIsRedword(DbHelper, vchcode);
                 //执行收款单整张的红冲
                 GatheringDesktopHelper gatheringHelper = new GatheringDesktopHelper(this.DbHelper);
                 // The whole stored receipt is red-worded first; the allocations are then undone
                 // one by one from the reloaded bill.
                 gatheringHelper.RedWordGatheringBill(vchcode);

                 GatheringBill_AccountBillHelper helper = new GatheringBill_AccountBillHelper(DbHelper);
                 IHashObject bill = helper.Load(vchcode);
                 // Expects Load to have filled gatheringdlys, which it does only in bill balance
                 // mode. Rows with a zero total are skipped because they changed nothing.
                 foreach (IDictionary<string, object> dly in (IList)bill["gatheringdlys"])
                 {
                     decimal total = AppUtils.FetchValue<decimal>(dly, "total");
                     if (total == 0)
                         continue;
                     //期初应收还原 
                     if (dly["billvchcode"].ToString().Trim() == "0")
                     {
                         BillUtils.WriteBtypeJtotal00(DbHelper, bill["btypeid"].ToString(), -total);
                         continue;
                     }
                     else //记录同步 单据应收
                     {
                         // For a real bill the allocated total is handed back to that bill's
                         // jremain column, passing the remain seen on the allocation row.
                         BillUtils.SynchronismDlyndxRemin(this.DbHelper, total, Convert.ToDecimal(dly["remain"]), DbHelper.ParseCuid(dly["billvchcode"]), "jremain");
                     }
                 }

                 // The allocation rows are deleted only after the loop, because the loop reads
                 // them through the loaded bill.
                 helper.DeleteGatheringDlys(vchcode);

                 // Reloaded after the restores so the returned outstanding list already shows the
                 // freed amounts.
                 IHashObjectList bills = helper.LoadUngatheringBills(btypeid);
                 DbHelper.CommitTransaction();
                 return bills;
             }
             catch
             {
                  DbHelper.RollbackTransaction();
                  throw;
             }
         }


  

         [WebMethod]
         public void SaveBalance(IHashObject bill)
         {
             DbHelper.BeginTransaction();
             try
             {
                 // A red-worded receipt is checked before its allocations are replaced;
                 // helper.SaveBalance deletes and rewrites them in this transaction.
                 BillUtils.CheckIsRedword(DbHelper, bill.GetValue<ulong>("vchcode"));
                 GatheringBill_AccountBillHelper helper = new GatheringBill_AccountBillHelper(DbHelper);
                 helper.SaveBalance(bill);
                 DbHelper.CommitTransaction();
             }
             catch
             {
                 DbHelper.RollbackTransaction();
                 throw;
             }
         }
     }

     public class GatheringBill_AccountBillHelper : AccountBillHelper
     {
         /// <summary>
         /// Voucher types listed in the outstanding-bills query; it is formatted into the SQL text
         /// as an IN list.
         /// </summary>
         private string vchtypes = "11,45,142,93,115,116,85,26";
//---11对应帐目里的  单据应收款
//---45对应帐目里的  应收款调整
//---142对应帐目里的 预售调入
//---93对应帐目里的  牌匾折扣
//---115对应帐目里的 按比率抹
//---116对应帐目里的 舍尾抹零
//---85对应帐目里的  代金券核销
//---26对应帐目里的  收款单
         private string vchtypes_ex = "45,115";

         ulong currentVchcode = 0;
         /// <summary>
         /// 构造函数
         /// </summary>
         /// <param name="dbHelper"></param>
         public GatheringBill_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 4) { }

         public GatheringBill_AccountBillHelper(DbHelper dbHelper, ulong vchcode)
             : base(dbHelper, 4) { currentVchcode = vchcode; }


         public override LimitName BillLimitName
         {
             get
             {
                 return LimitName.GatheringBill;
             }
         }

         /// <summary>
         /// Loads the base bill, then adds the preference amount, and in bill balance mode the
         /// allocation rows. ReBalance and the page depend on that gatheringdlys entry.
         /// </summary>
         public override IHashObject Load(ulong vchcode)
         {
             IHashObject bill = base.Load(vchcode);
             LoadPreferenceDlyas(vchcode, bill);
             if (SysData.BalanceMode == BalanceMode.Bill)
                 LoadGathringDlys(vchcode, bill);
             return bill;
         }

         /// <summary>
         /// Calls the six-argument overload with false and then negates every total on a red-worded
         /// bill, so callers see those amounts with the opposite sign.
         /// </summary>
         protected override IHashObjectList LoadDlya(DbHelper dbHelper, ulong vchcode, int usedtype, bool draft, bool money)
         {
             IHashObjectList dlyas = LoadDlya(dbHelper, vchcode, usedtype, draft, money, false);
             foreach (IHashObject dlya in dlyas)
             {
                 if (redword) dlya["total"] = -AppUtils.FetchValue<decimal>(dlya, "total");
             }
             return dlyas;
         }

         /// <summary>
         /// Drafts keep their preference row in the backup tables, with the FirstAccount bill type,
         /// while posted bills keep it in dlya. A red-worded bill gets the negated amount, and a
         /// bill with no row gets 0.
         /// </summary>
         private void LoadPreferenceDlyas(ulong vchcode, IHashObject bill)
         {
             IHashObject dlya = null;
                 
            bool draft = (bool)bill["draft"];
            bool redword = (bool)bill["redword"];
             if (draft)
                 dlya = BillUtils.LoadBakdlyPreference(dbHelper, vchcode, (int)BizBillType.FirstAccount);
             else
                 dlya = BillUtils.LoadDlyaPreference(dbHelper, vchcode);

             if (dlya != null)
             {
                 decimal total = AppUtils.FetchValue<decimal>(dlya, "total");
                 if (redword) total = -total;
                 bill["preference"] = total;
             }
             else
             {
                 bill["preference"] = 0.0M;
             }
         }

         private void LoadGathringDlys(ulong vchcode, IHashObject bill)
         {
             bool draft = (bool)bill["draft"];
             ulong btypeid = bill.GetValue<ulong>("btypeid");
             // The btypeid is passed on so that an opening-receivable allocation can be filled in
             // from the btype record.
             bill["gatheringdlys"] = LoadGatheringDlys(vchcode, btypeid, draft);
         }

         public override void SaveDraft(HashObject bill)
         {
             base.SaveDraft(bill);
         }

         protected override string AutoSummaryFormat()
         {
             return "【{0}】收到【{5}】款{1}元:{2}";
         }

         /// <summary>
         /// 暂存应收单
         /// </summary>
         protected override void WriteBakdly(HashObject bill)
         {
             decimal dlyaTotal = 0.0M;
             foreach (IDictionary<string, object> detail in (IList)bill["details"])
             {
                 decimal total = 0.0M;
                 // decimal.Parse and ulong.Parse throw if a detail's total or atypeid is missing
                 // or not numeric, which aborts the save.
                 total = decimal.Parse(detail["total"].ToString());
                 InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), total, detail["comment"].ToString(), 1,AppUtils.FetchValue<string>(detail,"eshoporderno"));
                 dlyaTotal += decimal.Parse(detail["total"].ToString());
             }
             InsertBakDly(bill, "0000100005", -dlyaTotal); //应收帐款
             BillUtils.WriteBakdlyPreference(this.dbHelper, bill, false, (int)BizBillType.FirstAccount);

             // Draft allocations go to bakgathering, which DeleteDraft and LoadGatheringDlys read
             // for drafts.
             if  (SysData.BalanceMode == BalanceMode.Bill)
                 BillUtils.WriteGatheringDly_MonyeBill(this.dbHelper, bill, "bakgathering", true);

         }

         //清空收款单分配 明细
         protected override void DeleteDraft(ulong vchcode)
         {
             // Draft allocations in bakgathering are removed together with the rest of the draft,
             // keyed by the receipt's vchcode.
             base.DeleteDraft(vchcode);
             //清空暂存的收款分配
             dbHelper.Delete("bakgathering", "gatheringvchcode", vchcode);
         }
         
         /// <summary>
         /// 插入
         /// </summary>
         protected override void WriteDlya(HashObject bill)
         {
            
             // Posts the bill. Details of 100 and 50 with a preference of 10 give +100, +50, +10
             // on 000040000300003 and -160 on 0000100005, so the rows sum to zero.
             decimal dlyaTotal = 0.0M;
             foreach (IDictionary<string, object> detail in (IList)bill["details"])
             {
                 decimal total = 0.0M;
                 total = decimal.Parse(detail["total"].ToString());
                 accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), total, detail["comment"].ToString(), 1, "ktypeid", AppUtils.FetchValue<string>(detail, "eshoporderno"));
                 dlyaTotal += decimal.Parse(detail["total"].ToString());
             }

             decimal preference = AppUtils.FetchValue<decimal>(bill, "preference");
             accountPoster.PrepareDlya(bill, "000040000300003", preference);
             
             accountPoster.PrepareDlya(bill, "0000100005", -(dlyaTotal + preference));//应收帐款
             
             // Posted allocations go to gatheringdly, the table ReBalance, Redword and SaveBalance
             // work on.
             if (SysData.BalanceMode == BalanceMode.Bill)
             {
                 BillUtils.WriteGatheringDly_MonyeBill(this.dbHelper, bill, "gatheringdly", true);
             }
         }
        

        

         /// <summary>
         /// 红冲收款单
         /// </summary>
         public override void Redword(ulong vchcode)
         {
             // The order is base red-word first, then the desktop helper's red-word, then the
             // allocation rows are deleted.
             base.Redword(vchcode); //对冲 预收
             GatheringDesktopHelper gatheringHelper = new GatheringDesktopHelper(this.dbHelper);
             gatheringHelper.RedWordGatheringBill(vchcode);//执行 末端往来单位分配 处理 扩展的红冲处理
             DeleteGatheringDlys(vchcode); //后红冲分配
         }


         public void DeleteGatheringDlys(ulong vchcode)
         {
             dbHelper.Delete("gatheringdly", "gatheringvchcode", vchcode);
         }

         /// <summary>
         /// 装载未收款记录
         /// </summary>
         /// <param name="btypeid"></param>
         /// <returns></returns>
         public IHashObjectList LoadUngatheringBills(ulong btypeid)
         {
             // zfStr is appended after an amount column. With vchtypes_ex set, a type-45 bill with
             // jtotal 200 and jremain 80 is returned with billtotal -200 and remain -80.
             string zfStr = " *1 ";
             string strWhere = string.Empty;
             if (!string.IsNullOrEmpty(vchtypes_ex))
             {
                 zfStr = string.Format(" * (case when n.vchtype in ({0}) then -1 else 1 end)", vchtypes_ex);
             }
             // When gatheringmode is 0, only rows with dlytype 0 are offered as outstanding.
             if (AppUtils.GetSysData<int>(dbHelper, "gatheringmode", "0") == 0)
                 strWhere = " and dlytype=0   ";
             dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
             dbHelper.AddParameter("@btypeid", btypeid);
             dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(this.dbHelper, "000040000300003")); //预收款 帐户编码
             dbHelper.AddParameter("@vchtypes", vchtypes);
             
             // The first branch lists posted, non-draft, not red-worded bills of the given types
             // with jremain above 0. The second adds the opening receivable as vchcode 0 when
             // artotal00 exceeds jtotal00. Sorting by vchcode puts that row first, and at most
             // 5001 rows are returned.
             string commandText = @"
                    select n.vchcode billvchcode,n.date billdate, n.number billnumber,
                           n.summary billsummary, (n.total{1}) billtotal, n.vchtype, (jremain{1}) remain 
                     from (
                        select vchcode,date,number,summary, jtotal as total,jremain,vchtype from dlyndx n 
                            where n.vchtype in ({0}) and n.draft=0 and n.profileid=@profileid 
                                and n.btypeid=@btypeid and n.redold=0  {2} and jremain>0
                        union all
                        select 0 vchcode, null date, '期初应收' number, concat(fullname,'期初应收') summary, artotal00 total,artotal00-jtotal00, 0 vchtype 
                          from btype where id=@btypeid and artotal00-jtotal00>0 
                     ) n                 
                    ORDER BY n.vchcode 
                    LIMIT 5001
                ";    
              // Placeholder 0 gets the vchtypes list, 1 the sign expression and 2 the dlytype
              // filter.
              commandText = string.Format(commandText, vchtypes, zfStr,strWhere);
                  
             IHashObjectList list = dbHelper.Select(commandText);
             return list;
         }


         /// <summary>
         /// 装入收款记录的余额
         /// </summary>
         /// <param name="vchcodes"></param>
         /// <param name="btypeid"></param>
         /// <returns></returns>
         private IDictionary<ulong, decimal> LoadGatheringRemains(string vchcodes, ulong btypeid)
         {
             vchcodes = string.Join(",", (vchcodes ?? string.Empty).Split(',').Select(s => DbHelper.ParseCuid(s.Trim())));
             dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
             dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(this.dbHelper, "000040000300003"));
             dbHelper.AddParameter("@btypeid", btypeid);
            
             string zfStr = " *1 ";
             if (!string.IsNullOrEmpty(vchtypes_ex))
             {
                 zfStr = string.Format(" * (case when n.vchtype in ({0}) then -1 else 1 end)", vchtypes_ex);
             }
                 
             string commandText = @"
                    select n.vchcode billvchcode,n.date billdate, n.number billnumber,
                           n.summary billsummary, n.total{1} billtotal, n.vchtype, 
                           (n.total{1} - sum(ifnull(d.total, 0)) - sum(ifnull(da.total,0))) remain 
                     from (
                        select vchcode,date,number,summary, total, vchtype from dlyndx n where n.vchcode in ({0}) and n.profileid=@profileid                      
                        union all
                        select 0 vchcode, null date, '期初应收' number, concat(fullname,'期初应收') summary, artotal00 total, 0 vchtype 
                          from btype where id=@btypeid and 0 in ({0})  
                     ) n 
                     left join (
                        select vchcode, SUM(IFNULL(total, 0)) as total from gatheringdly 
                        where btypeid=@btypeid group by vchcode) d 
                        on n.vchcode=d.vchcode
                     left join dlya da on  da.atypeid=@atypeid and da.vchcode=n.vchcode and da.vchtype<>115  -- 排除应收减少
                     
                     group by n.vchcode,n.number,n.summary,n.total{1}
                 ";
             commandText = string.Format(commandText, vchcodes, zfStr);
    
             IHashObjectList list = dbHelper.Select(commandText);
             IDictionary<ulong, decimal> remains = new Dictionary<ulong, decimal>();
             foreach (IHashObject item in list)
             {
                 remains.Add(item.GetValue<ulong>("billvchcode"), item.GetValue<decimal>("remain"));
             }
             return remains;
         }


         private IHashObjectList LoadGatheringDlys(ulong vchcode, ulong btypeid, bool draft)
         {
             // Drafts keep allocations in bakgathering and posted bills in gatheringdly. Both are
             // queried by gatheringvchcode.
             string tableName = "gatheringdly";
             if (draft)  tableName = "bakgathering";

             dbHelper.AddParameter("@vchcode", vchcode);
             dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

             string zfStr = " *1 ";
             if (!string.IsNullOrEmpty(vchtypes_ex))
             {
                 zfStr = string.Format(" * (case when n.vchtype in ({0}) then -1 else 1 end)", vchtypes_ex);
             }
             // Placeholder 2 is filled with an empty string, so the allocated total is returned
             // unsigned while billtotal carries the sign flip.
             string commandText = string.Format(@" select g.vchcode as billvchcode, n.number as billnumber, n.date as billdate, 
                          n.summary as billsummary,n.vchtype,(n.jtotal{1}) as billtotal,jremain as remain, g.total{2} as  total
                   from {0} g 
                   left join dlyndx n on g.vchcode=n.vchcode
                   where g.profileid=@profileid and g.gatheringvchcode=@vchcode", tableName, zfStr, string.Empty);
                  
             IHashObjectList list = dbHelper.Select(commandText);
             foreach (IHashObject item in list)
             {
                 ulong billvchcode = item.GetValue<ulong>("billvchcode");
                 // An opening-receivable allocation has vchcode 0 and no dlyndx match. Its label,
                 // total and remain are therefore taken from the btype, with jtotal00 read as 0
                 // when absent.
                 if (btypeid > 0 && billvchcode == 0)
                 {
                     IHashObject btype = BillUtils.LoadBaseInfo(dbHelper, "btype", btypeid);
                     string fullname = btype.GetValue<string>("fullname");

                     item["billsummary"] =  fullname + "期初应收";
                     item["billnumber"] = "期初应收";
                     item["billtotal"] = btype.GetValue<decimal>("artotal00");
                     item["remain"] = btype.GetValue<decimal>("artotal00") - btype.GetValue<decimal>("jtotal00", 0);
                 }
             }
             return list;
         }

         public void SaveBalance(IHashObject bill)
         {
             ulong vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");
             // Replaces rather than merges: every allocation of the receipt is deleted before the
             // bill's current set is written.
             DeleteGatheringDlys(vchcode);   //插入新的
             BillUtils.WriteGatheringDly_MonyeBill(this.dbHelper, bill, "gatheringdly", true);
         }


         /// <summary>
         /// 从销售单生成收款单
         /// </summary>
         public void CreateFromOrder(ulong fromOrderCode,IHashObject bill)
         {
             // Copies the order's customer, employee and number onto the new bill. In bill balance
             // mode it also preloads that customer's outstanding bills as the allocation grid.
             IHashObject order = BillUtils.LoadDlyndxOrder(dbHelper, fromOrderCode);
             ulong etypeId = order.GetValue<ulong>("etypeid");

             bill["btypeid"] = order["btypeid"];
             bill["bfullname"] = order["bfullname"];
             bill["etypeid"] = etypeId;
             bill["efullname"] = order["efullname"];
             bill["summary"] = string.Format("由销售订单，编号{0}生成。", order["number"]);
             bill["fromordercode"] = fromOrderCode;
             if (SysData.BalanceMode == BalanceMode.Bill)
             {
                 //单据结算明细

                 bill["gatheringdlys"] = LoadUngatheringBills(bill.GetValue<ulong>("btypeid"));
             }
             // The department is looked up only when the order has an employee; otherwise deptid
             // and dfullname stay as the new bill had them.
             if (etypeId != 0)
             {
                 dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                 dbHelper.AddParameter("@etypeid", etypeId);
                 IHashObject emp = dbHelper.SelectSingleRow(
                   @"select e.deptid, d.fullname as dfullname from employee e 
                              left join department d on e.deptid=d.id
                              where e.profileid=@profileid and e.id=@etypeid");
                 bill["deptid"] = emp["deptid"];
                 bill["dfullname"] = emp["dfullname"];
             }
         }


         
     }
}
