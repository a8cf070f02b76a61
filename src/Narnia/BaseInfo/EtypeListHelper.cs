/*
 * Employee maintenance helper that delegates its checks and the delete to
 * ctl_BaseInfo<EmployeeFields>. ModifyStatus uses the DbHelper given to the constructor.
 * DeleteType and CheckCanBeClassed open and dispose their own, so the parameterless constructor
 * suits only those two.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    public class EtypeListHelper
    {
        private DbHelper dbHelper;

        public EtypeListHelper()
        { 
        }
        public EtypeListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
       
        /// <summary>
        /// 修改状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public HashObject ModifyStatus(HashObject data)
        {
            // EmployeeCheck runs only when stopping; re-enabling skips it, and its parid output is
            // discarded.
            AppUtils.CheckProfileCanModify(dbHelper);
            UInt64 id = data.GetValue<UInt64>("id");
            bool isstop = data.GetValue<bool>("isstop");
            if (isstop)
            {
                ctl_BaseInfo<EmployeeFields> ctl = new ctl_BaseInfo<EmployeeFields>(dbHelper);
                UInt64 parid;
                ctl.EmployeeCheck(id, out parid);
            }

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@isstop", isstop);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The profileid condition limits the update to the current profile, and the affected
            // count is ignored, so an id outside it changes nothing and data is still returned.
            dbHelper.ExecuteNonQuerySQL("update employee set isstop = @isstop where id= @id and profileid = @profileid");
            // isstop is read again from the raw hash: true sets state to 停用 and false to an empty
            // string, matching the label the list queries compute.
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }


        public bool DeleteType(UInt64 id, string typeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ctl_BaseInfo<EmployeeFields> ctl = new ctl_BaseInfo<EmployeeFields>(dbHelper);
                EmployeeFields field = new EmployeeFields();
                field.id = id;
                field.typeid = typeid;
                return ctl.DeleteBaseinfo(field);
            }
        }
        public void CheckCanBeClassed(UInt64 id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ctl_BaseInfo<EmployeeFields> ctl = new ctl_BaseInfo<EmployeeFields>(dbHelper);
                // The check throws instead of returning false, so the web method caller receives
                // the message as an error.
                if (ctl.EmployeeUsed(id))
                {
                    throw new Exception("此职员已经使用，不能被分类！");
                }
            }
        }
    }
}
