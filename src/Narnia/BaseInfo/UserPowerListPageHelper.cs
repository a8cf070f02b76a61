/*
 * Translates between a fixed list of twenty coarse user permissions and the finer bill, report and
 * other limit tables. GetPowerList first checks that the user has a limit value in the loginuser
 * table. It then builds one UserPower per name in userPowerNames, using the index as the id, and
 * sets each permit from the fine limits read through UserLimitPower. SavePowerList goes the other
 * way: after the profile and admin checks it loads the three limit tables, MergePower rewrites
 * their view, insert, edit and print flags from the coarse permits, and each table is written
 * back. Both directions depend on each name's position in userPowerNames.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web;
using System.Security.Cryptography;
using Carpa.Web;
using Carpa.Web.Controls;
using Carpa.Web.Globalization;
using Carpa.Web.Script;
using Carpa.Web.Script.Serialization;
using Carpa.Chemistry;

namespace Narnia.BaseInfo
{

    public class UserPowerListPageHelper
    {
        /// <summary>
        /// Position in this array is the permission id. SetG3LimitFromG5 and MergePower address
        /// entries by these indexes (0 to 19), so inserting or reordering a name shifts every
        /// mapping.
        /// </summary>
        static string[] userPowerNames = new string[] { "※所有单据录入权限", "※业务草稿操作权限", "※所有单据过账权限", "※经营历程查询权限", ". 仓库库存状况查询权限", ". 库存商品数量上下限报警权限", ". 库存商品自动盘盈盘亏权限", ". 销售查询权限", ". 往来查询权限", "★各种财务报表查询权限", ". 基本信息管理权限", ". 客户价格跟踪权限", "▲期初数据的建立权限", ". 查看成本权限", ". 进货查询权限", ". 年结存信息表查看权限", ". 明细账本查看权限", ". 每月比较查看权限", ". 图形分析查看权限", "◆短信权限" };

        /// <summary>
        /// The three limit tables are only filled by SavePowerList, which loads them for the user,
        /// lets MergePower change them in place and then writes them back.
        /// </summary>
        DataTable BillList = null;
        DataTable ReportList = null;
        DataTable OtherList = null;
        /// <summary>
        /// Used as the etypeid in GetPowers and, parsed with DbHelper.ParseCuid, as the key for
        /// loading and updating limits in SavePowerList.
        /// </summary>
        string _userid;
        public UserPowerListPageHelper(string userid)
        {
            _userid = userid;
        }

        /// <summary>
        /// Reads the limit column of the user's non-deleted loginuser row within the current
        /// profile, binding both values as parameters. GetPowerList treats a null or empty result
        /// as a missing user.
        /// </summary>
        string GetPowers()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@etypeid", _userid);

                return ((string)dbHelper.ExecuteScalerSQL("select `limit` from loginuser where deleted<>1 and etypeid=@etypeid and profileid=@profileid"));
            }
        }

        /// <summary>
        /// Returns an ArrayList of UserPower in userPowerNames order, with ids 0 to 19. Each permit
        /// is set from the stored fine limits of the user id parsed from the current request's
        /// userid parameter.
        /// </summary>
        public object GetPowerList()
        {
            string dbuser = this.GetPowers();

            // Fails before any list is built when the user has no row in the current profile or
            // the row's limit value is empty.
            if (string.IsNullOrEmpty(dbuser))
            {
                throw new Exception("找不到用户！");
            }

            ArrayList userPowers = new ArrayList(UserPowerListPageHelper.userPowerNames.Length);
            HttpRequest request = HttpContext.Current.Request;
            ulong userid = DbHelper.ParseCuid(request["userid"]);
            // Each entry's list index equals its id, and the fixed indexes in SetG3LimitFromG5
            // depend on that.
            for (int i = 0; i < userPowerNames.Length; i++)
            {
                UserPower userPower = new UserPower();
                userPower.name = userPowerNames[i];
                userPower.id = i;
                userPowers.Add(userPower);
            }

            // Must run after the loop, since it indexes into the twenty entries just added.
            SetG3LimitFromG5(userPowers, userid);
            return userPowers;
        }

        /// <summary>
        /// Sets each coarse permit from a single check of a fine limit. For example, entry 0 (all
        /// bill input) follows SaleBill input, and entry 2 (all bill posting) follows SaleBill
        /// post. Entries 0 to 18 are only ever switched on here, so a denied limit leaves the value
        /// the UserPower was constructed with. Entry 19 is assigned the check's result directly.
        /// </summary>
        private void SetG3LimitFromG5(ArrayList userPowers, ulong userid)
        {
            UserLimitPower userLimi = new UserLimitPower(userid);
            if (userLimi.GetUserPower(LimitName.SaleBill, LimitAction.Input))
            {
                ((UserPower)userPowers[0]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.BusinessDraft, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[1]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.SaleBill, LimitAction.Post))
            {
                ((UserPower)userPowers[2]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.BusinessHistory, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[3]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.StockStateReport, LimitAction.View))
            {
                ((UserPower)userPowers[4]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.StockAlarmConfig, LimitAction.View))
            {
                ((UserPower)userPowers[5]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.AutoCheckStockQty, LimitAction.View))
            {
                ((UserPower)userPowers[6]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.ProductsSaleReport, LimitAction.View))
            {
                ((UserPower)userPowers[7]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.BtypeAnalyse, LimitAction.View))
            {
                ((UserPower)userPowers[8]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.AssertsDebtReport, LimitAction.View))
            {
                ((UserPower)userPowers[9]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[10]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.PriceTrackQuery, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[11]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.IniStockStateReport, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[12]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[13]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.ProductsInReport, LimitAction.View))
            {
                ((UserPower)userPowers[14]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.YearProcInfo, LimitAction.ViewOrExecute))
            {
                ((UserPower)userPowers[15]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.DetailReport, LimitAction.View))
            {
                ((UserPower)userPowers[16]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.MonthCompareReport, LimitAction.View))
            {
                ((UserPower)userPowers[17]).permit = true;
            }
            if (userLimi.GetUserPower(LimitName.ChartReport, LimitAction.View))
            {
                ((UserPower)userPowers[18]).permit = true;
            }

            ((UserPower)userPowers[19]).permit = userLimi.GetUserPower(LimitName.SmsSend, LimitAction.ViewOrExecute);

        }

        /// <summary>
        /// Pushes the coarse permits into the fine limit rows in place. Rows in the report and
        /// other tables are matched by name or limitclass with DataTable.Select, so a filter that
        /// matches nothing changes no rows. SetLimits gives all four flags of the matched rows one
        /// value. Bill rows are split: view, insert and print follow entry 0, and edit follows
        /// entry 2. Some entries drive several groups; entry 5, for example, sets the alarm start
        /// row in the other table and four alarm rows in the report table.
        /// </summary>
        void MergePower(IList<UserPower> userPowers, DataTable BillList, DataTable ReportList, DataTable DataTableOtherList)
        {
            bool powerOk = false;
            bool allowuse = false;
            DataRow DataRowbill = null;

            if (userPowers[0].permit)//录入单据权限（非草稿）
            {
                powerOk = true;
            }
            // The four rows of the other table selected here by name all follow the bill input
            // permit from entry 0.
            SetLimits(DataTableOtherList.Select("name='修改他人草稿'"), powerOk);

            SetLimits(DataTableOtherList.Select("name='销售单中修改价格折扣'"), powerOk);

            SetLimits(DataTableOtherList.Select("name='F9(赠品)标记权限'"), powerOk);

            SetLimits(DataTableOtherList.Select("name='录单日期修改权限'"), powerOk);

            if (userPowers[2].permit)//过账，取消审核
            {
                allowuse = true;
            }
            // Every bill row gets the same flags, so this code cannot grant bill rights per bill
            // type. With entry 0 on and entry 2 off, each row ends with view, insert and print
            // true and edit false.
            for (int i = 0; i < BillList.Rows.Count; i++)
            {
                DataRowbill = BillList.Rows[i];
                DataRowbill["view"] = powerOk;
                DataRowbill["insert"] = powerOk;
                DataRowbill["edit"] = allowuse;
                DataRowbill["print"] = powerOk;

            }

            //启动报警
            SetLimits(DataTableOtherList.Select("name='启动报警'"), userPowers[5].permit);
            //短信中心
            SetLimits(DataTableOtherList.Select("limitclass='27'"), userPowers[19].permit);

            // From here on, each block copies one entry's permit into a local flag and applies it
            // to one group of rows. The limitclass filters 11, 13, 14 and 10 select report groups,
            // while 20 and 21 select groups in the other table.
            bool autoCheckOk = false;
            if (userPowers[6].permit)//10.自动盘盈盘亏报表查询权限
            {
                autoCheckOk = true;
            }
            SetLimits(ReportList.Select("name='自动盘盈盘亏'"), autoCheckOk);

            bool saleOk = false;
            if (userPowers[7].permit)//11.商品销售查询报表查询权限
            {
                saleOk = true;
            }
            SetLimits(ReportList.Select("limitclass=11"), saleOk);

            bool btypeOk = false;
            if (userPowers[8].permit)//13.往来分析报表查询权限
            {
                btypeOk = true;
            }
            SetLimits(ReportList.Select("limitclass=13"), btypeOk);

            bool financeOk = false;
            if (userPowers[9].permit)//14.各种财务报表查询权限
            {
                financeOk = true;
            }
            SetLimits(ReportList.Select("limitclass=14"), financeOk);

            bool baseInfoOk = false;
            if (userPowers[10].permit)//20基本信息管理权限
            {
                baseInfoOk = true;
            }
            SetLimits(DataTableOtherList.Select("limitclass=20"), baseInfoOk);

            bool detailOk = false;
            if (userPowers[16].permit)//16.明细账本查看权限
            {
                detailOk = true;
            }
            SetLimits(ReportList.Select("name='明细账本'"), detailOk);

            bool monthCompareOk = false;
            if (userPowers[17].permit)//17.每月比较查看权限
            {
                monthCompareOk = true;
            }
            SetLimits(ReportList.Select("name='每月比较'"), monthCompareOk);

            bool chartOk = false;
            if (userPowers[18].permit)//18图形分析查看权限
            {
                chartOk = true;
            }
            SetLimits(ReportList.Select("name='图形分析'"), chartOk);

            bool iniOk = false;
            if (userPowers[12].permit)//21.期初数据的建立权限
            {
                iniOk = true;
            }
            SetLimits(DataTableOtherList.Select("limitclass=21"), iniOk);

            bool buyOk = false;
            if (userPowers[14].permit)//10.进货查询权限
            {
                buyOk = true;
            }
            SetLimits(ReportList.Select("limitclass=10"), buyOk);

            bool yearOk = false;
            if (userPowers[15].permit)//15.年结存信息表查看权限
            {
                yearOk = true;
            }
            SetLimits(DataTableOtherList.Select("name='年结存信息表'"), yearOk);

            bool draftOk = false;
            if (userPowers[1].permit)///草稿权限
            {
                draftOk = true;
            }
            // Entry 1 governs both the business draft row and the row for viewing other users'
            // drafts.
            SetLimits(DataTableOtherList.Select("name='业务草稿'"), draftOk);
            SetLimits(DataTableOtherList.Select("name='查看他人业务草稿'"), draftOk);

            bool historyOk = false;
            if (userPowers[3].permit)//3.经营历程查询权限
            {
                historyOk = true;
            }
            // Entry 3 covers the business history row and the bill reversal row.
            SetLimits(DataTableOtherList.Select("name='经营历程'"), historyOk);
            SetLimits(DataTableOtherList.Select("name='单据红冲权限'"), historyOk);
            SetLimits(DataTableOtherList.Select("name='查看他人经营历程单据'"), draftOk);

            bool stockOk = false;
            if (userPowers[4].permit)//4.仓库库存状况查询权限
            {
                stockOk = true;
            }
            SetLimits(ReportList.Select("name='库存状况'"), stockOk);
            SetLimits(ReportList.Select("name='库存状况分布'"), stockOk);

            bool alarmOk = false;
            if (userPowers[5].permit)//5.库存商品数量上下限报警权限
            {
                alarmOk = true;
            }
            // These alarm settings and the upper, lower and negative stock alarm reports take the
            // same entry 5 value as the alarm start row set earlier.
            SetLimits(ReportList.Select("name='商品上下限报警设置'"), alarmOk);
            SetLimits(ReportList.Select("name='库存商品数量上限报警'"), alarmOk);
            SetLimits(ReportList.Select("name='库存商品数量下限报警'"), alarmOk);
            SetLimits(ReportList.Select("name='负库存报警'"), alarmOk);

            bool priceTrackOk = false;
            if (userPowers[11].permit)//12.客户价格跟踪权限
            {
                priceTrackOk = true;
            }
            SetLimits(DataTableOtherList.Select("name='价格折扣跟踪'"), priceTrackOk);

            bool costOk = false;
            if (userPowers[13].permit)//22.查看成本权限
            {
                costOk = true;
            }
            SetLimits(DataTableOtherList.Select("name='成本查看权限'"), costOk);


        }

        /// <summary>
        /// Writes the same value to the view, insert, edit and print columns of each given row; an
        /// empty array leaves the table unchanged. The rows remain in their DataTable, so the later
        /// UpdateLimit call sees the change.
        /// </summary>
        public void SetLimits(DataRow[] drs, bool Limit)
        {
            for (int i = 0; i < drs.Length; i++)
            {
                DataRow drnew = drs[i];
                drnew["view"] = Limit;
                drnew["insert"] = Limit;
                drnew["edit"] = Limit;
                drnew["print"] = Limit;
            }
        }

        /// <summary>
        /// Replaces the user's stored limits with ones derived from the posted coarse permits. The
        /// profile and admin checks run before any table is loaded. All three tables must be loaded
        /// and merged before UpdateLimit writes each one back by limit type. userPowers must hold
        /// at least twenty entries in userPowerNames order, since MergePower indexes it up to 19.
        /// </summary>
        public void SavePowerList(IList<UserPower> userPowers)
        {
            AppUtils.CheckProfileCanModify();
            AppUtils.CheckLoginUserIsAdmin();
            HttpRequest request = HttpContext.Current.Request;

            // Each table is queried for the same user with the same arguments, except for the
            // LimitType.
            BillList = G3UserLimitHelper.QueryBillLimitTable(DbHelper.ParseCuid(_userid), 100, LimitType.Bill);
            ReportList = G3UserLimitHelper.QueryBillLimitTable(DbHelper.ParseCuid(_userid), 100, LimitType.Report);
            OtherList = G3UserLimitHelper.QueryBillLimitTable(DbHelper.ParseCuid(_userid), 100, LimitType.Other);
            MergePower(userPowers, BillList, ReportList, OtherList);

            UserLimitPower.UpdateLimit(BillList, _userid, LimitType.Bill);
            UserLimitPower.UpdateLimit(ReportList, _userid, LimitType.Report);
            UserLimitPower.UpdateLimit(OtherList, _userid, LimitType.Other);
        }
    }
}
