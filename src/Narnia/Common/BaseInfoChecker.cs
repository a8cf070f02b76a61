/*
 * Checks that a base record (trading unit, warehouse, employee, product, account or online shop)
 * can be used. Each public method passes a display name, a table and flags to one private query.
 * That query reads the record by id within the current profile and throws on the first failed
 * rule, checked in this order: not found, deleted, stopped (when asked), has child categories
 * (when asked).
 */
namespace Narnia.Common
{
    #region 空间引用
    using System;

    using System.Web.Security;

    using Carpa.Web.Script;
    using Carpa.Web.Ajax;

    #endregion

    /*
     * 资料检查器
     */
    public class BaseInfoChecker
    {
        /// <summary>
        /// Supplied by the caller. Every check runs its query on this helper.
        /// </summary>
        private DbHelper dbHelper = null;

        public BaseInfoChecker(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void CheckBTypeCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "往来单位", "btype", true, false);
        }

        /// <summary>
        /// checkStop adds the stopped test. It is only reachable for trading units.
        /// </summary>
        public void CheckBTypeCanUsed(ulong id, string errMsg, bool checkStop)
        {
            this.CheckBaseInfo(id, errMsg, "往来单位", "btype", true, checkStop);
        }

        public void CheckKTypeCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "仓库", "stock", true, false);
        }

        public void CheckETypeCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "职员", "employee", true, false);
        }

        public void CheckPTypeCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "商品", "ptype", true, false);
        }

        /// <summary>
        /// Unlike CheckPTypeCanUsed, this tests only existence and deletion, so a product that has
        /// children passes.
        /// </summary>
        public void CheckPTypeDeleted(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "商品", "ptype", false, false);
        }

        public void CheckATypeCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "会计科目", "atype", true, false);
        }

        /// <summary>
        /// Online shops skip the sonnum test, since that table is not asked for that column.
        /// </summary>
        public void CheckEShopCanUsed(ulong id, string errMsg)
        {
            this.CheckBaseInfo(id, errMsg, "网店", "eshop", false, false);
        }

        private void CheckBaseInfo(ulong id, string errMsg, string baseInfoName, string baseInfoTable, bool checkSonum, bool checkStop)
        {
            string sonnumColumn = string.Empty;
            if (checkSonum) sonnumColumn = ",sonnum";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@id", id);
            IHashObject row = this.dbHelper.SelectFirstRow(string.Format("select deleted{2},fullname{1} from {0} where id=@id and profileid=@profileid", baseInfoTable, sonnumColumn, checkStop ? ",isstop" : ""));
            string fullname = row == null ? null : (string)row["fullname"];
            // A null or empty errMsg is replaced with a default reason, so every exception message
            // has text for {0}.
            if (string.IsNullOrEmpty(errMsg)) errMsg = "不能进行当前操作";
            if (row == null)
            {
                throw new Exception(string.Format("找不到此{1}，{0}！", errMsg, baseInfoName));
            }
            else if ((bool)row["deleted"])
            {
                throw new Exception(string.Format("{2}【{1}】已经被删除，{0}！", errMsg, fullname, baseInfoName));
            }
            else if (checkStop && (bool)row["isstop"])
            {
                throw new Exception(string.Format("{2}【{1}】已经被停用，{0}！", errMsg, fullname, baseInfoName));
            }
            else if (checkSonum)
            {
                // A positive sonnum means the record has child categories, and it is rejected.
                if ((int)row["sonnum"] > 0)
                {
                    throw new Exception(string.Format("{2}【{1}】已经被分类，{0}！", errMsg, fullname, baseInfoName));
                }
            }
        }
    }
}
