/*
 * Edits one user's permission grid. Initialize, which only admins reach, loads the bill, report
 * and other permission tables for the userid in the query string. It removes rows the current
 * product edition does not support and keeps the tables in page state (this[...]) and in Context
 * for the client. The SaveTo...State and SaveTo...RowState web methods copy the client's view,
 * insert, edit and print flags into the stored tables, matching rows by name. The list variants
 * also return the rows of the tab on screen. Save writes all three stored tables for the user, and
 * the Query methods read a fresh table without touching page state.
 */
using System.Collections.Generic;
using System.Data;

using Carpa.Web.Script;
using Carpa.Web.UI;
using Carpa.Web.Ajax;
using Carpa.Web.UI.WebControls;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class UserLimit : Page
    {
        /// <summary>
        /// This is set from the VipCard product option when PowersFilter or SaveToOtherState runs.
        /// Both methods then read the field directly.
        /// </summary>
        private bool isShowVipServices;

        public bool IsShowVipServices
        {
            get { return isShowVipServices; }
            set { isShowVipServices = value; }
        }
        public override void Initialize()
        {
            base.Initialize();

            AppUtils.CheckLoginUserIsAdmin();

            Context["id"] = Request["userid"];



            UserLimitHelper uslh = new UserLimitHelper();
         
            
            
            // Limit class 100 loads every class. The same value selects all rows in the
            // SaveTo...State methods and heads the tab list below.
            this["billList"] = uslh.QueryBillLimitTable(DbHelper.ParseCuid(Request["userid"]), 100, LimitType.Bill);
            this["reportList"] = uslh.QueryBillLimitTable(DbHelper.ParseCuid(Request["userid"]), 100, LimitType.Report);
            this["otherList"] = uslh.QueryBillLimitTable(DbHelper.ParseCuid(Request["userid"]), 100, LimitType.Other);

            // This must run after the three tables are in page state and before they are copied
            // into Context. That way the client only sees the rows left after filtering.
            PowersFilter(uslh);  
            Context["billlist"] = this["billList"];
            Context["reportlist"] = this["reportList"];
            Context["otherlist"] = this["otherList"];

            //联盟分销
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                Context["Op_eshopbuessclass"] = "网店类业务" ;
                Context["Op_eshopreportclass"] = "网店类报表";
            }
            else
            {
                Context["Op_eshopbuessclass"] = "" ;
                Context["Op_eshopreportclass"] = "";
            }
            //促销
            if (ProductController.SupportOp(ProductOp.Promotion))
            {
                Context["Op_promit"] = "促销管理";
            }
            else
            {
                Context["Op_promit"] = "";
            }
            // 其他选项卡
            List<TxtVal> limitClassTables = new List<TxtVal>();
            // Each entry pairs a tab caption with the limit class it filters by. The client sends
            // that class back as limitclass.
            limitClassTables.Add(new TxtVal("全部权限", 100));
            limitClassTables.Add(new TxtVal("基本信息", 20));
            limitClassTables.Add(new TxtVal("期初建账", 21));
            limitClassTables.Add(new TxtVal("辅助功能", 22));
            limitClassTables.Add(new TxtVal("系统维护", 23));
            limitClassTables.Add(new TxtVal("单据其它权限", 24));
            // The promotion tab is always added; its caption is an empty string when promotion is
            // unsupported.
            limitClassTables.Add(new TxtVal((string)Context["Op_promit"], 25));

            //T5版本不显示‘短信服务’权限
            if (ProductController.Product != Product.T5)
            {
                limitClassTables.Add(new TxtVal("短信服务", 27));
            }

            Context["otherLimit"] = limitClassTables;
        }

        /// <summary>
        /// 不同版本数据库权限表过滤，不符合产品要求的权限不显示并且删除相关项
        /// </summary>
        private void PowersFilter(UserLimitHelper helper)
        {
            // It is stored in the field so that SaveToOtherState checks the same VipCard option as
            // this filter.
            IsShowVipServices = ProductController.SupportOp(ProductOp.VipCard);

            // These are the same DataTable objects held in page state, so the rows removed or
            // changed here are also what Save writes.
            System.Data.DataTable billTable = this["billList"] as DataTable;
            System.Data.DataTable reportTable = this["reportList"] as DataTable;
            System.Data.DataTable otherTable = this["otherlist"] as DataTable;

            //不支持会员卡时移除会员相关权限
            if (!isShowVipServices)
            {
                // Removing a row shifts later rows down, so i is stepped back after each RemoveAt.
                // For example, removing the row at index 5 moves the next row to index 5, and i--
                // followed by i++ lands on it.
                for (int i = 0; i < otherTable.Rows.Count; i++)
                {
                    DataRow dataRow = otherTable.Rows[i];

                    // Because && binds tighter than ||, this tests two separate ranges. Both
                    // bounds are exclusive, so buildindex 38 to 44 and 70 to 82 are removed, while
                    // 37, 45, 69 and 83 stay.
                    if (37 < int.Parse(dataRow["buildindex"].ToString()) && int.Parse(dataRow["buildindex"].ToString()) < 45 ||
                        69 < int.Parse(dataRow["buildindex"].ToString()) && int.Parse(dataRow["buildindex"].ToString()) < 83)
                    {
                        otherTable.Rows.RemoveAt(i);
                        i--;
                    }
                }
            }

            //自动差额调整设置
            if (AppUtils.GetUserConfig(UserConfigTypes.autoBalance))
            {
                // This needs a bill row with BuildIndex 66; if there is none, indexing [0] throws.
                // The row is forced to view, edit and print without insert, and all four enable
                // flags are cleared.
                DataRow row = billTable.Select("BuildIndex=66")[0];
                row["insert"] = false;
                row["view"] = true;
                row["print"] = true;
                row["edit"] = true;
                row["insertenable"] = false;
                row["viewenable"] = false;
                row["editenable"] = false;
                row["printenable"] = false;
            }

            //网店权限过滤
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                for (int i = 0; i < otherTable.Rows.Count; i++)
                {
                    DataRow dataRow = otherTable.Rows[i];

                    // The (int) cast unboxes, so BuildIndex must hold a boxed int. Rows with
                    // buildindex 19 and 20 are removed when the e-shop option is on.
                    switch ((int)(dataRow["BuildIndex"] ?? 0))
                    {
                        case 19:
                        case 20:
                            otherTable.Rows.RemoveAt(i);
                            i--;
                            break;
                        default:
                            break;
                    }
                }
            }

            //G5版本不显示的权限
            if (ProductController.Product == Product.G5)
            {
                // On G5 the same remove-and-step-back loop runs over all three tables, each with
                // its own list. The other table loses 1 to 3, 15 to 17 and 25, the bill table
                // loses 1 to 8 and 63 to 68, and the report table loses 1 to 4.
                for (int i = 0; i < otherTable.Rows.Count; i++)
                {
                    DataRow dataRow = otherTable.Rows[i];

                    switch ((int)(dataRow["BuildIndex"] ?? 0))
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 15:
                        case 16:
                        case 17:
                        case 25:
                            otherTable.Rows.RemoveAt(i);
                            i--;
                            break;
                        default:
                            break;
                    }

                }

                // Row 66 may already have been adjusted by the automatic balance step above; on G5
                // it is removed anyway.
                for (int i = 0; i < billTable.Rows.Count; i++)
                {
                    DataRow dataRow = billTable.Rows[i];

                    switch ((int)(dataRow["BuildIndex"] ?? 0))
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 5:
                        case 6:
                        case 7:
                        case 8:
                        case 63:
                        case 64:
                        case 65:
                        case 66:
                        case 67:
                        case 68:
                            billTable.Rows.RemoveAt(i);
                            i--;
                            break;
                        default:
                            break;
                    }

                }

                for (int i = 0; i < reportTable.Rows.Count; i++)
                {
                    DataRow dataRow = reportTable.Rows[i];

                    switch ((int)(dataRow["BuildIndex"] ?? 0))
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                            reportTable.Rows.RemoveAt(i);
                            i--;
                            break;
                        default:
                            break;
                    }

                }

            }


        }

        [WebMethod]
        public void Save(string uid)
        {
            // All three tables are written from page state, so only edits already sent through the
            // SaveTo... methods are included.
            AppUtils.CheckProfileCanModify();

            UserLimitPower.UpdateLimit((DataTable)this["billList"], uid, LimitType.Bill);
            UserLimitPower.UpdateLimit((DataTable)this["reportList"], uid, LimitType.Report);
            UserLimitPower.UpdateLimit((DataTable)this["otherList"], uid, LimitType.Other);
        }

        [WebMethod]
        public DataRow[] SaveToBillState(HashObjectList list, int limitclass)
        {
            DataTable table = (DataTable)this["billList"];

            foreach (HashObject row in list)
            {
                // Client rows are matched by name. A name that matches no table row, or more than
                // one, is skipped, so only unique names take an edit.
                DataRow[] rows = table.Select(string.Format("name='{0}'", row["name"].ToString()));
                if (rows.Length == 1)
                {
                    rows[0]["view"] = row["view"];
                    rows[0]["insert"] = row["insert"];
                    rows[0]["edit"] = row["edit"];
                    rows[0]["print"] = row["print"];
                }
            }
            // The edited table is written back under the same page state key.
            this["billList"] = table;

            // This returns the rows for the tab on screen. 100 selects every row with limitclass
            // >= 0, while any other value selects that class only; for example, 21 returns only
            // the rows whose limitclass is 21.
            if (limitclass==100) return table.Select("limitclass>=0");
            else return table.Select(string.Format("limitclass='{0}'", limitclass.ToString()));
        }

        [WebMethod]
        public void SaveToBillRowState(HashObject data)
        {
            DataTable table = (DataTable)this["billList"];
            // This uses the same by-name match as SaveToBillState, for a single row and without
            // returning rows.
            DataRow[] rows = table.Select(string.Format("name='{0}'", data["name"].ToString()));
            if (rows.Length == 1)
            {
                rows[0]["view"] = data["view"];
                rows[0]["insert"] = data["insert"];
                rows[0]["edit"] = data["edit"];
                rows[0]["print"] = data["print"];
            }

            this["billList"] = table;
        }

        [WebMethod]
        public DataRow[] SaveToReportState(HashObjectList list, int limitclass)
        {
            // The same steps as SaveToBillState, applied to the report table.
            DataTable table = (DataTable)this["reportList"];

            foreach (HashObject row in list)
            {
                DataRow[] rows = table.Select(string.Format("name='{0}'", row["name"].ToString()));
                if (rows.Length == 1)
                {
                    rows[0]["view"] = row["view"];
                    rows[0]["insert"] = row["insert"];
                    rows[0]["edit"] = row["edit"];
                    rows[0]["print"] = row["print"];
                }
            }
            this["reportList"] = table;

            if (limitclass==100) return table.Select("limitclass>=0");
            else return table.Select(string.Format("limitclass='{0}'", limitclass.ToString()));
        }

        [WebMethod]
        public void SaveToReportRowState(HashObject data)
        {
            DataTable table = (DataTable)this["reportList"];
            DataRow[] rows = table.Select(string.Format("name='{0}'", data["name"].ToString()));
            if (rows.Length == 1)
            {
                rows[0]["view"] = data["view"];
                rows[0]["insert"] = data["insert"];
                rows[0]["edit"] = data["edit"];
                rows[0]["print"] = data["print"];
            }

            this["reportList"] = table;
        }

        [WebMethod]
        public DataRow[] SaveToOtherState(HashObjectList list, int limitclass) 
        {
            // The removal check below reads the field, so it is refreshed from the VipCard option
            // first.
            IsShowVipServices = ProductController.SupportOp(ProductOp.VipCard);

            DataTable table = (DataTable)this["otherList"];

            int buildIndex;
            foreach (HashObject row in list)
            {
                DataRow[] rows = table.Select(string.Format("name='{0}'", row["name"].ToString()));
                // Unlike the bill and report variants, an unmatched name is skipped here before
                // rows[0] is read.
                if (rows.Length == 0) continue;

                //会员卡模式移除'会员管理'权限
                buildIndex = int.Parse(rows[0]["buildindex"].ToString());
                // This range is inclusive, 38 through 44, which is the same set as the first
                // exclusive range in PowersFilter.
                if (!isShowVipServices &&
                    ((38 <= int.Parse(rows[0]["buildindex"].ToString())) &&
                    (int.Parse(rows[0]["buildindex"].ToString()) <= 44)))
                {
                    table.Rows.Remove(rows[0]);
                }


                if (rows.Length == 1)
                {
                    rows[0]["view"] = row["view"];
                    rows[0]["insert"] = row["insert"];
                    rows[0]["edit"] = row["edit"];
                    rows[0]["print"] = row["print"];
                }
            }
            this["otherList"] = table;

            // The same tab selection as SaveToBillState: 100 means every class.
            if (limitclass == 100) return table.Select("limitclass>=0");
            else return table.Select(string.Format("limitclass='{0}'", limitclass.ToString()));
        }

        [WebMethod]
        public void SaveToOtherRowState(HashObject data)
        {
            DataTable table = (DataTable)this["otherList"];
            DataRow[] rows = table.Select(string.Format("name='{0}'", data["name"].ToString()));
            if (rows.Length == 1)
            {
                rows[0]["view"] = data["view"];
                rows[0]["insert"] = data["insert"];
                rows[0]["edit"] = data["edit"];
                rows[0]["print"] = data["print"];
            }

            this["otherList"] = table;
        }

        [WebMethod]
        public DataTable QueryBill(ulong userid,int limitclass)
        {
            // The three Query methods read a fresh table for any userid and class. The result is
            // not stored in page state, so Save does not see it.
            UserLimitHelper uslh = new UserLimitHelper();

            return uslh.QueryBillLimitTable(userid,limitclass, LimitType.Bill);
            
        }

        [WebMethod]
        public DataTable QueryReport(ulong userid, int limitclass)
        {
            UserLimitHelper uslh = new UserLimitHelper();

            return uslh.QueryBillLimitTable(userid, limitclass, LimitType.Report);

        }

        [WebMethod]
        public DataTable QueryOther(ulong userid, int limitclass)
        {
            UserLimitHelper uslh = new UserLimitHelper();

            return uslh.QueryBillLimitTable(userid, limitclass, LimitType.Other);

        }
    }


    public class UserLimitHelper
    {

        /// <summary>
        /// A new UserLimitPower is built for the user on each call, and its table of the given type
        /// and class is returned; nothing is kept between calls.
        /// </summary>
        public DataTable QueryBillLimitTable(ulong userid, int limitClass, LimitType type)
        {
            UserLimitPower userlimits = new UserLimitPower(userid);

            return userlimits.GetLimitTable(type, limitClass);
        }
    }

    /// <summary>
    /// Pairs a caption with a value for the tab list in Initialize. Val is an object, so it holds a
    /// boxed int there.
    /// </summary>
    public class TxtVal
    {
        private string txt;

        public string Txt
        {
            get { return txt; }
            set { txt = value; }
        }
        private object val;

        public object Val
        {
            get { return val; }
            set { val = value; }
        }
        public TxtVal(string txt, object val)
        {
            this.txt = txt;
            this.val = val;
        }

    }
}
