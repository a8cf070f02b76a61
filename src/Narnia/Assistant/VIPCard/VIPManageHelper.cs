/*
 * VIP card operations for the current profile over a DbHelper supplied by the caller: listing,
 * deleting, state changes, counter resets, lookup with validation for use on a bill, and posting a
 * bill's totals back to the card. Each query filters by AppUtils.GetProfileId() and adds its
 * parameters just before it runs. A lookup goes through GetCard and then GetSelectedCardInfo. That
 * method runs CheckCardValid, the auto-discount tier check and, for sale bills, the period limit
 * checks, then reads the available points and the discount. ModifyVIPCardSaleInfo sends a normal
 * sale through UpdateSaleInfo and handles reversals and vchtype 45 with direct updates.
 */
using System;
using System.Data;
using Carpa;
using Carpa.Data;
using Carpa.Data.Linq;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.Assistant.VIPCard
{
    public class VIPManageHelper
    {
        /// <summary>
        /// Shared by every method; it comes from the caller and is never disposed here.
        /// </summary>
        DbHelper dbHelper;
        /// <summary>
        /// Message templates whose {0} PeriodCheck fills with limitcount or limittotal;
        /// GetSelectedCardInfo passes them along inside the card's data hash.
        /// </summary>
        const string excount = "该卡在本段时间内的使用次数超过{0}次的限制，不能再使用。请与VIP卡管理中心联系！";
        const string extotal = "该卡在本时间段的最大消费金额超过{0}的限制，不能再使用。请与VIP卡管理中心联系！"; 

        public VIPManageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Lists each card of the profile with its type and business unit columns. orderStr is
        /// appended right after the where clause, so it must be empty or a valid SQL tail.
        /// </summary>
        public DataTable DoQuery(string orderStr)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Points are floor(floor(total) / PerTotal * IntegralQTY) and are rounded toward zero
            // for negative totals. For example, NowTotal 250.7 with PerTotal 100 and IntegralQTY 1
            // gives 250 / 100 = 2.5, so 2; -250.7 gives -2. Types with integral other than 1 show
            // 0.
            string sql = @" select a.*,b.cardtypename,b.discount,b.autodiscount,b.integral,b.extend,c.typeid,c.fullname,
                                (case b.integral when 1 then( case when a.nowtotal>0 then floor( floor(a.NowTotal) / b.PerTotal * b.IntegralQTY) else -floor( floor(-a.NowTotal) / b.PerTotal * b.IntegralQTY) end ) else 0 end) as nowqty,
                                (case b.integral when 1 then( floor(floor(a.iniTotal) / b.PerTotal * b.IntegralQTY)) else 0 end) as qty00
                                 from vipcards a 
                                left join (select * from  vipcardtypes  where profileid=@profileid) b on a.cardtypeid=b.cardtypeid 
                                left join (select * from btype where profileid=@profileid) c on a.btypeid=c.id 
                                where a.profileid=@profileid 
                                ";
            return dbHelper.ExecuteSQL(sql+orderStr);
        }

        public void Delete(ulong cardid)
        {
            string sql = "select nowtotal from vipcards where profileid=@profileid and cardid=@cardid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", cardid);
            IHashObject ho = dbHelper.SelectFirstRow(sql);
            // A card with any spending cannot be removed. The second check also blocks cards
            // referenced by a DLYNDX row.
            if (Convert.ToDecimal(ho["nowtotal"]) > 0)
                throw new Exception("该卡已使用过(有消费金额)，不能删除！");

            // Both parameters are added again before the second select, since every query here
            // sets its own parameters just before it runs.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", cardid);
            sql = "SELECT 1 FROM DLYNDX WHERE profileid=@profileid AND  VIPCARDID = @cardid";
            ho = dbHelper.SelectFirstRow(sql);
            if (ho != null)
                throw new Exception("该卡已使用过(有消费金额)，不能删除！");

            // Only after both checks pass are the card row and its t_vipglyph and t_dealintegral
            // rows removed, keyed by cardid alone.
            dbHelper.Delete("vipcards", "cardid", cardid);
            dbHelper.Delete("t_vipglyph", "cardid", cardid);
            dbHelper.Delete("t_dealintegral", "cardid", cardid);
        }

        public HashObject SetState(HashObject data)
        {
            // Writes the client's cardstate and returns the same hash unchanged, so the caller's
            // row already shows the new state.
            dbHelper.AddParameter("@cardid", data["cardid"]);
            dbHelper.AddParameter("@state", data["cardstate"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string sql = "update vipcards set cardstate=@state where cardid=@cardid and profileid=@profileid";
            dbHelper.ExecuteNonQuerySQL(sql);
            return data;
        }

        public HashObject Clear(HashObject data)
        {
            dbHelper.AddParameter("@cardid", data["cardid"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // One batch resets every spending, usage and point counter on the card and deletes its
            // T_DealIntegral rows.
            string sql = @"update vipcards set lastdate=null,lasttotal=0,lastrate=0,lastdiscounttotal=0,nowtotal=0,nowrate=0,
                                nowdiscounttotal=0,usedcount=0,periodtotal=0,usedintegral=0 
                                where cardid=@cardid and profileid=@profileid; DELETE FROM T_DealIntegral WHERE CardID = @cardid and profileid=@profileid";
            dbHelper.ExecuteNonQuerySQL(sql);
            // The hash mirrors the reset so the caller's row can refresh without a new query.
            // nowqty is the computed point column from DoQuery and is zeroed because nowtotal is
            // now 0.
            data["lastdate"] = null;
            data["lasttotal"] = 0d;
            data["lastrate"] = 0d;
            data["lastdiscounttotal"] = 0d;
            data["nowtotal"] = 0d;
            data["nowqty"] = 0d;
            data["nowdiscounttotal"] = 0d;
            data["usedcount"] = 0;
            data["periodtotal"] = 0d;
            data["usedintegral"] = 0;
            return data;
        }

        public void ModifyVIPCardSaleInfo(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper); 
            string sql = string.Empty;
            // A sale bill that is not red goes through the full validation in UpdateSaleInfo; the
            // other cases below adjust totals directly without checks.
            int vchtype = AppUtils.FetchValue<int>(data, "vchtype");
            bool redword = AppUtils.FetchValue<bool>(data, "redword");

            if (vchtype == MTVchType.SaleBill && !redword)
                UpdateSaleInfo(data);
            else
            {
                // A red sale bill adds total and discounttotal to the running totals without
                // touching usedcount or periodtotal.
                if (vchtype == MTVchType.SaleBill && redword) 
                    sql = @"update vipcards set nowtotal=nowtotal+@total ,nowdiscounttotal=nowdiscounttotal+@discounttotal where profileid=@profileid and cardid=@vipcardid";
                // Red vchtype 45 applies the same adjustment as a red sale bill.
                if (vchtype == 45 && redword) 
                    sql = @"update vipcards set nowtotal=nowtotal+@total ,nowdiscounttotal=nowdiscounttotal+@discounttotal where profileid=@profileid and cardid=@vipcardid";
                // Vchtype 45 that is not red subtracts the amounts from the running and period
                // totals and clears the last-use amounts.
                if (vchtype == 45 && !redword)
                    sql = @"update vipcards set lasttotal=0,lastrate=0,lastdiscounttotal=0, nowtotal=nowtotal-@total ,
                                nowdiscounttotal=nowdiscounttotal-@discounttotal ,periodtotal=periodtotal-@total where profileid=@profileid and cardid=@vipcardid";

                // One parameter set serves whichever statement was chosen above.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@total", data["total"]);
                dbHelper.AddParameter("@discounttotal", data["discounttotal"]);
                dbHelper.AddParameter("@vipcardid", data["vipcardid"]);
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }

        public IHashObject QueryVIPCardInfo(string card, int vchtype)
        {
            IHashObject ho = null;
            IHashObjectList list = GetCard(card);
            // GetCard returns at most two rows, so two means the text matched more than one card
            // and null is returned. Zero rows have already thrown inside GetCard.
            if (list.Count == 2) return null; 
            if (list.Count == 1) ho = list[0];
            return GetSelectedCardInfo(ho, vchtype);
        }

        public IHashObject GetVIPCardInfo(ulong cardid, int vchtype)
        {
            // Looks up one card by id and runs the same validation and pricing as the text search.
            IHashObject data = GetCard(cardid);
            return GetSelectedCardInfo(data, vchtype);
        }

        private IHashObject GetSelectedCardInfo(IHashObject data, int vchtype)
        {
            // isstop belongs to the linked business unit; a stopped unit invalidates the card
            // before any other check.
            if ((bool)data["isstop"]) throw new Exception("该卡对应往来单位已停用,该卡无效,请进行处理!");
            data["excount"] = excount;
            data["extotal"] = extotal;
            // Today's date without a time part is what CheckCardValid and the period checks
            // compare against.
            data["date"] = DateTime.Now.Date;

            CheckCardValid(data);

            // Auto-discount types need a tier covering the card's current nowtotal. Period limits
            // are checked only for sale bills.
            if (Convert.ToInt16(data["autodiscount"]) == 1) CheckAutoDiscount(data);
            if (vchtype == MTVchType.SaleBill) Check(data);

            // Available points are earned points minus UsedIntegral. The discount is the type's
            // fixed discount, or for auto-discount types the tier rate where discountbegin <=
            // NowTotal < discountend. For example, NowTotal 1500 picks a tier from 1000 to 2000.
            // ifnull falls back to the type discount when no tier matches.
            string sql = @"select (case b.Integral when 1 then (floor(floor(a.NowTotal) / b.PerTotal * b.IntegralQTY)-UsedIntegral ) else 0 end) as integral,
                                ifnull(case when b.autodiscount=0 then b.discount 
                                                       else (select discountRate from vipcardautodiscounts C 
                                                             where C.cardtypeid=b.cardtypeid and a.NowTotal>=C.discountbegin 
                                                               and a.NowTotal<C.discountend and C.profileid=@profileid) end,b.discount ) as discount
                                 from VIPCards a left join (select * from VIPCardTypes where profileid=@profileid) b on a.CardTypeID=b.CardTypeID  
                                WHERE a.profileid=@profileid and  a.cardid=@cardid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", data["cardid"]);
            IHashObject ho = dbHelper.SelectFirstRow(sql);

            // The result is a new row from the select, so these card fields are copied over.
            // isextend carries the card type's autodiscount flag.
            ho["cardid"] = data["cardid"];
            ho["btypeid"] = data["btypeid"];
            ho["bfullname"] = data["bfullname"];

            var isextend = AppUtils.FetchValue<bool>(data, "autodiscount");
            ho["isextend"] = isextend;
  
            return ho;
        }

        private IHashObject GetCard(ulong cardid)
        {
            // Returns the card with its type limits and business unit in one row, in the same
            // column shape as the text search.
            string sql = @"select v.cardid,v.cardstate,v.CardNo, v.HolderName,v.HolderTel,v.handoutdate,v.validdate,v.lastdate,v.periodtotal,v.nowtotal,b.id as btypeid,b.fullname as bfullname,
                                v.usedcount,floor(type.limitcount) as limitcount,floor(type.limittotal) as limittotal,type.limitperiodtime,type.limituserbegin,type.limituserend,
                                type.integral,type.extend,type.autodiscount,type.CardTypeName,b.isstop
                                from vipcards v   left join (select * from  vipcardtypes where profileid=@profileid)type on type.cardtypeid=v.cardtypeid 
                                                        left join (select * from btype where profileid=@profileid) b on v.btypeid=b.id
                                where v.cardid=@cardid and v.profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", cardid);
            return dbHelper.SelectFirstRow(sql);
        }

        private IHashObjectList GetCard(string card)
        {    
            string sql = string.Empty;
            // An empty search adds no filter, so up to two cards of the profile come back.
            if (!string.IsNullOrEmpty(card))
            {
                sql = " and (v.cardno like @card or v.holdername like @card) ";
                dbHelper.AddParameter("@card", AppUtils.GetLikeStr(card));
            }
             
            // limit 2 is enough to tell a unique match from an ambiguous one without reading every
            // match.
            string sql2 = @"select v.cardid,v.cardstate,v.CardNo, v.HolderName,v.HolderTel,v.handoutdate,v.validdate,v.lastdate,v.periodtotal,v.nowtotal,b.id as btypeid,b.fullname as bfullname,
                                v.usedcount,floor(type.limitcount) as limitcount,floor(type.limittotal) as limittotal,type.limitperiodtime,type.limituserbegin,type.limituserend,
                                type.integral,type.extend,type.autodiscount,type.CardTypeName,b.isstop
                                from vipcards v   left join (select * from  vipcardtypes where profileid=@profileid)type on type.cardtypeid=v.cardtypeid 
                                                        left join (select * from btype where profileid=@profileid) b on v.btypeid=b.id
                                where v.profileid=@profileid " + sql + " limit 2 ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql2);
            if (list.Count == 0) throw new Exception("没有找到符合条件的卡!");
            return list;
        }

        private void Check(IHashObject data)
        {
            // Limits apply only when the type's extend flag is 1. limitperiodtime 0 checks the
            // stored totals as they are. Values 1 to 3 reset the counters when the calendar month,
            // quarter or year changes. Value 4 adds a custom date window. Any other value skips
            // the checks.
            if (Convert.ToInt16(data["extend"]) == 1)
            {
                switch (Convert.ToInt16(data["limitperiodtime"]))
                {
                    case 0:
                        PeriodCheck(data);
                        break;
                    case 1:
                        MonthPeriod(data);
                        break;
                    case 2:
                        QuaterPeriod(data);
                        break;
                    case 3:
                        YearPeriod(data);
                        break;
                    case 4:
                        CustomPeriod(data);
                        break;
                }
            }
        }

        private void CheckCardValid(IHashObject data)
        {
            DateTime date2 = Convert.ToDateTime(data["date"]);
            // Valid means today lies in the inclusive range from handoutdate to validdate and
            // cardstate is neither 1 nor 2.
            bool error = (date2 >= Convert.ToDateTime(data["handoutdate"]) && date2 <= Convert.ToDateTime(data["validdate"])) ? false : true;
            if (Convert.ToInt16(data["cardstate"]) == 1 || Convert.ToInt16(data["cardstate"]) == 2 || error)
                throw new Exception("该卡无效！");
        }

        private void CheckAutoDiscount(IHashObject data)
        {
            // Passes only if a tier of the card's own type has discountbegin <= nowtotal <
            // discountend. For example, nowtotal 2000 fits a tier from 1000 to 3000 but not one
            // from 500 to 2000.
            string sql = @"select 1 from vipcardautodiscounts auto left join vipcardtypes type on auto.cardtypeid=type.cardtypeid
								left join	vipcards v on type.cardtypeid=v.cardtypeid where 
                                    auto.profileid=@profileid and v.profileid=@profileid and type.profileid=@profileid and discountbegin<=@nowtotal and discountend>@nowtotal
                                    and v.cardid=@cardid and type.autodiscount=1 ";
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", data["cardid"]);
            dbHelper.AddParameter("@nowtotal", data["nowtotal"]);
            IHashObject ho = dbHelper.SelectFirstRow(sql);
            if (ho == null) throw new Exception("该卡的累积消费金额在自动折扣金额段之外，不能使用。请与VIP卡管理中心联系！");
        }

        private void ClearPeriodTotal(IHashObject data)
        {
            // Resets only the database row; the caller's hash keeps the old counters. The calling
            // period method skips PeriodCheck in this case because a new period has begun.
            string sql = "update vipcards set periodtotal=0,usedcount=0 where profileid=@profileid and cardid=@cardid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", data["cardid"]);
            dbHelper.ExecuteNonQuerySQL(sql);
        }

        private void PeriodCheck(IHashObject data)
        {
            // A limit of 0 means no limit. With limitcount 5 and usedcount 5 the card is refused,
            // so a period allows five uses. The amount limit works the same way against
            // periodtotal, before this bill is added.
            if (Convert.ToInt16(data["limitcount"]) != 0)
            {
                if (Convert.ToInt16(data["limitcount"]) <= Convert.ToInt16(data["usedcount"]))
                    throw new Exception(string.Format(data["excount"].ToString(), data["limitcount"].ToString()));
            }
            if (Convert.ToDecimal(data["limittotal"]) != 0)
            {
                if (Convert.ToDecimal(data["limittotal"]) <= Convert.ToDecimal(data["periodtotal"]))
                    throw new Exception(string.Format(data["extotal"].ToString(), data["limittotal"].ToString()));
            }
        }

        private void CustomPeriod(IHashObject data)
        {
            DateTime date2 = Convert.ToDateTime(data["date"]);
            // Both ends are inclusive. Custom windows never reset the counters, so PeriodCheck
            // sees the stored totals as they are.
            bool error = (date2 >= Convert.ToDateTime(data["limituserbegin"]) && date2 <= Convert.ToDateTime(data["limituserend"])) ? false : true;
            if (error) throw new Exception("该种类型卡的使用时间在卡自定义时间段之外，不能再使用。请与VIP卡管理中心联系！");
            PeriodCheck(data);
        }

        private void MonthPeriod(IHashObject data)
        {
            // A card that has never been used (lastdate is DBNull) gets no limit check and no
            // reset.
            if (data["lastdate"] != DBNull.Value)
            {
                int month1 = Convert.ToDateTime(data["lastdate"]).Month;
                int month2 = Convert.ToDateTime(data["date"]).Month;
                // In the same month of the same year the card is still in the current period, so
                // the limits apply. Otherwise the last use fell in an earlier month and the
                // counters restart at zero.
                if (month1 == month2 && Convert.ToDateTime(data["lastdate"]).Year == Convert.ToDateTime(data["date"]).Year)
                {
                    PeriodCheck(data);
                }
                else ClearPeriodTotal(data);
            }
        }

        private void QuaterPeriod(IHashObject data)
        {
            if (data["lastdate"] != DBNull.Value)
            {
                int month1 = Convert.ToDateTime(data["lastdate"]).Month;     
                int month2 = Convert.ToDateTime(data["date"]).Month;        
                // (month - 1) / 3 maps months 1-3 to 0, 4-6 to 1, 7-9 to 2 and 10-12 to 3. Months
                // 4 and 6 both give 1, while month 3 gives 0. The year must match too.
                if ((month1  - 1)/ 3 == (month2 -1)/ 3 && Convert.ToDateTime(data["lastdate"]).Year == Convert.ToDateTime(data["date"]).Year)
                {
                    PeriodCheck(data);
                }
                else ClearPeriodTotal(data);
            }
        }

        private void YearPeriod(IHashObject data)
        {
            if (data["lastdate"] != DBNull.Value)
            {
                int year1 = Convert.ToDateTime(data["lastdate"]).Year;
                int year2 = Convert.ToDateTime(data["date"]).Year;
                // A different calendar year starts a new period and resets the counters instead of
                // checking them.
                if (year1 == year2)
                {
                    PeriodCheck(data);
                }
                else ClearPeriodTotal(data);
            }
        }

        private void UpdateSaleInfo(IHashObject data)
        {
            // The where condition on type.profileid drops cards without a matching type row, so
            // such cards fail as not found.
            string sql = @"select v.periodtotal,v.handoutdate,v.validdate,v.cardstate,type.limittotal,type.extend from vipcards v left join vipcardtypes type 
                                on v.cardtypeid=type.cardtypeid where v.cardid=@cardid and v.profileid=@profileid and type.profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", data["vipcardid"]);
            IHashObject ho = dbHelper.SelectFirstRow(sql);
            if (ho == null) throw new Exception("该会员卡为非法卡！如有疑问，请与会员卡管理中心联系！");
            ho["date"] = DateTime.Now.Date;

            CheckCardValid(ho);

            var extend = AppUtils.FetchValue<bool>(ho, "extend");
            if (extend)
            {
                // The limit is checked against the period total after this bill. For example,
                // periodtotal 800 plus total 300 against limit 1000 gives 1100, which is refused
                // with an excess of 100. A limit of 0 means no limit.
                decimal periodtotal2 =  Convert.ToDecimal(ho["periodtotal"]) + Convert.ToDecimal(data["total"]);
                decimal limittotal = Convert.ToDecimal(ho["limittotal"]);
                if (periodtotal2 > limittotal && limittotal != 0)
                    throw new Exception(string.Format("该会员卡已经超出其最高消费限额！\r最高限额：{0}\r累积消费：{1}\r本次消费：{2}\r超额：{3}",
                        AppUtils.DecimalToStr(limittotal), AppUtils.DecimalToStr(periodtotal2), AppUtils.DecimalToStr(Convert.ToDecimal(data["total"])), 
                        AppUtils.DecimalToStr(periodtotal2 - limittotal)));
            }

            // Records this bill as the last use, adds it to the running, discount and period
            // totals, and counts one more use.
            sql = @"update vipcards set lastdate=@lastdate,lasttotal=@lasttotal,lastrate=@lastrate,lastdiscounttotal=@lastdiscounttotal,
                                nowtotal=nowtotal+@lasttotal ,nowdiscounttotal=nowdiscounttotal+@lastdiscounttotal,usedcount=usedcount+1,periodtotal=periodtotal+@lasttotal
                                where profileid=@profileid and cardid=@cardid";
            dbHelper.AddParameter("@lastdate", DateTime.Now.Date);
            dbHelper.AddParameter("@lasttotal", data["total"]);
            // lastrate takes the bill's discount value.
            dbHelper.AddParameter("@lastrate", data["discount"]);
            dbHelper.AddParameter("@lastdiscounttotal", data["discounttotal"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", data["vipcardid"]);
            dbHelper.ExecuteNonQuerySQL(sql);
        }
    }
}
