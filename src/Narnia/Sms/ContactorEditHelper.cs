/*
 * Inserts and updates SMS contactor rows for the current profile. Each write first checks that the
 * profile may be modified. It then rejects the write when another row in the same profile already
 * has the same fullname or the same mobile.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Sms
{
    public class ContactorEditHelper
    {
        private DbHelper dbHelper;
        public ContactorEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Columns written by UpdateContactor; id is included, so data must carry the row's id.
        /// </summary>
        private string[] updateFieldList = new string[] { "id", "fullname", "mobile", "remark", "namepy" };

        // 插入一条短信联系人
        public void InsertContactor(IHashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            // The new id is assigned before the duplicate checks, so id<>@id excludes no existing
            // row and every contactor in the profile is compared.
            data["id"] = DbHelper.NewCuid();
            data["profileid"] = AppUtils.GetProfileId();
            CheckContactor(data, "fullname", "联系人姓名");
            CheckContactor(data, "mobile", "联系人手机号码");
            dbHelper.Insert("contactor", data);
        }

        // 更新一条短信联系人
        public void UpdateContactor(IHashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            CheckContactor(data, "fullname", "联系人姓名");
            CheckContactor(data, "mobile", "联系人手机号码");
            dbHelper.Update("contactor", updateFieldList, data);
        }

        // 检查重复
        private void CheckContactor(IHashObject data, string checkField, string checkName)
        {
            // On update, @id excludes the row being edited, so keeping its own name or mobile is
            // not a duplicate.
            dbHelper.AddParameter("@id", data["id"]);
            dbHelper.AddParameter("@checkValue", data[checkField]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // checkField is formatted into the SQL text as a column name; the callers pass only
            // fullname or mobile.
            string sql = string.Format(@"select id from contactor where id<>@id and {0}=@checkValue 
                  and profileid=@profileid limit 1", checkField);
            // Any matching row aborts the insert or update with an exception naming the duplicated
            // field.
            if (null != dbHelper.ExecuteScalerSQL(sql))
            {
                throw new Exception(checkName + "不能重复！");
            }
        }
    }
}
