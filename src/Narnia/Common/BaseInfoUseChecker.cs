/*
 * Checks that a master record can be used: a trading unit, warehouse, employee, department,
 * product, accounting subject or area. Each of the seven methods reads the record's deleted flag,
 * child count and full name from its own table with one query on the caller's DbHelper. The method
 * returns normally only when the record passes. The checks run in a fixed order: not found, then
 * deleted, then categorised. So a deleted record that also has children reports the deletion
 * message. The checker holds only the helper it was given and never creates or disposes one.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Common
{
    /// <summary>
    /// 基本信息使用检查器
    /// </summary>
    public class BaseInfoUseChecker
    {
        /// <summary>
        /// Every check in this class shares this helper.
        /// </summary>
        private DbHelper dbHelper = null;
        public BaseInfoUseChecker(DbHelper dbHelper)
        {
            // The argument is not checked here; a null helper fails at the first AddParameter call
            // in any check.
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Throws when the unit is missing from the current profile, is deleted, or has child
        /// records (sonnum &gt; 0). An empty errMsg gets a default suffix. The same pattern repeats
        /// for each master type below.
        /// </summary>
        public void BTypeCheckUsed(ulong id, string errMsg)
        {
            // Parameters are added before each query and are scoped by profile, so a record from
            // another profile counts as not found.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Only the first matching row is used, and the select fetches just the three columns
            // the checks read.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from btype where id=@id and profileid=@profileid");
            // A null errMsg does not equal "", so the default text is skipped and string.Format
            // renders the null as nothing. The message then ends with the comma and the
            // exclamation mark.
            if (row == null)
                throw new Exception(string.Format("找不到此往来单位，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            // Argument {0} is the reason and {1} is the full name, even though the name appears
            // first in the text. For example, a deleted unit named A公司 with an empty errMsg gives
            // "往来单位【A公司】已经被删除，不能进行当前操作！". The casts expect deleted to come back as bool and sonnum
            // as int. Any other column type throws InvalidCastException instead of this message.
            if ((bool)row["deleted"])
                throw new Exception(string.Format("往来单位【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            // Only leaf records can be used; a record with children is a category.
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("往来单位【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks a warehouse against the same three rules.
        /// </summary>
        public void KTypeCheckUsed(ulong id, string errMsg)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Warehouses are read from the stock table. The rest of the method matches
            // BTypeCheckUsed line for line, so a rule change must be made in all seven methods.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from stock where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此仓库，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("仓库【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            // The test is strictly greater than zero. A sonnum of 0 passes; a sonnum of 2 throws
            // the categorised message with the warehouse name.
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("仓库【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks an employee against the same three rules.
        /// </summary>
        public void ETypeCheckUsed(ulong id, string errMsg)
        {

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Employees are read from the employee table. Only the table and the type word in the
            // messages differ from the other checks.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from employee where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此职员，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("职员【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("职员【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks a department against the same three rules.
        /// </summary>
        public void DeptCheckUsed(ulong id, string errMsg)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Departments are read from the department table, with the same profile filter as the
            // other checks.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from department where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此部门，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("部门【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("部门【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks a product against the same three rules.
        /// </summary>
        public void PTypeCheckUsed(ulong id, string errMsg)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Products are read from the ptype table. As with the other types, a product with
            // sonnum above zero fails even when it is not deleted.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from ptype where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此商品，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("商品【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("商品【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks an accounting subject against the same three rules.
        /// </summary>
        public void ATypeCheckUsed(ulong id, string errMsg)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Accounting subjects are read from the atype table. The three messages use 会计科目 as
            // the type word.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from atype where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此会计科目，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("会计科目【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            // A subject that passes this check is a leaf subject that exists in the current
            // profile and is not deleted.
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("会计科目【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

        /// <summary>
        /// Checks an area against the same three rules.
        /// </summary>
        public void AreaTypeCheckUsed(ulong id, string errMsg)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            // Areas are read from the areatype table. This is the last of the seven checks and
            // follows the same order of tests.
            IHashObject row = dbHelper.SelectFirstRow(@"select deleted,sonnum,fullname from areatype where id=@id and profileid=@profileid");
            if (row == null)
                throw new Exception(string.Format("找不到此地区，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg));

            if ((bool)row["deleted"])
                throw new Exception(string.Format("地区【{1}】已经被删除，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
            if ((int)row["sonnum"] > 0)
                throw new Exception(string.Format("地区【{1}】已经被分类，{0}！", errMsg == "" ? "不能进行当前操作"
                    : errMsg, (string)row["fullname"]));
        }

    }
}
