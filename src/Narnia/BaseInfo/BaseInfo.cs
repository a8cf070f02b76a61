/*
 * Maintains two tree-shaped tables, btype and employee, where each row is scoped by profileid and
 * placed in the tree by a typeid built from five-digit segments. ctl_BaseInfo<T> takes a
 * BTypeFields or EmployeeFields object and opens a transaction on the shared DbHelper. It checks
 * that the profile may be changed, then dispatches on the runtime type to the matching insert,
 * update or delete helper. It commits on success, and on any exception it rolls back and rethrows.
 * Inserts lock the parent row, derive the child typeid and level from the parent's soncount and
 * leveal, shift sibling rowindex values to open a slot, and raise the parent's counters. Deletes
 * only set deleted=1, after checks for children, opening amounts and references elsewhere.
 */
using System;
using Top4Net;
using System.Data;
using Carpa.Utility;
using Carpa.Web.Script;
using Carpa.Web.NModel;
using System.Collections.Generic;
using Narnia.Financial.PartInterface;
using NarniaUtils.Value;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// Input for adding or changing a btype row. InsertBType overwrites id, typeid, leveal,
    /// profileid and rowindex instead of using the caller's values.
    /// </summary>
    public class BTypeFields
    {
        public ulong id;
        /// <summary>
        /// Parent row id. When it is 0, InsertBType looks it up from partypeid.
        /// </summary>
        public ulong parid;
        /// <summary>
        /// Parent typeid. GetNewTypeid locks this parent and builds the new typeid from it, so it
        /// must name a live, non-stopped row in the same profile.
        /// </summary>
        public string partypeid;
        public string fullname;
        public string name;
        public string usercode;
        public string taxnumber;
        public string telandaddress;
        public string person;
        public string area;
        public string bankandacount;
        public string comment;
        public ulong profileid;
        public ulong leveal;
        public string typeid;
        public string namepy;
        public string email;
        public string phone;
        public object areatypeid;
        public int changeday;
        public decimal changerate;
        public string areaname;
        /// <summary>
        /// Typeid of an existing sibling that the new row should follow. When it is empty, the
        /// position comes from the last five digits of the new typeid.
        /// </summary>
        public string selectedTypeid;
        public int rowindex;

        /// <summary>
        /// Written only on insert. UpdateBType leaves it out of its column list, so ModifyBaseinfo
        /// cannot change it.
        /// </summary>
        public int isfreight;
    }

    /// <summary>
    /// Input for the employee table, used like BTypeFields: parid 0 means resolve it from
    /// partypeid, and InsertEmployee fills in id, typeid, leveal, profileid and rowindex.
    /// </summary>
    public class EmployeeFields
    {
        public ulong id;
        public ulong parid;
        public string partypeid;
        public string fullname;
        public string name;
        public string tel;
        public string usercode;
        public string comment;
        public ulong profileid;
        public ulong leveal;
        public string typeid;
        public string namepy;
        public object deptid;
        public string deptname;
        public string selectedTypeid;
        public int rowindex;
    }

	/// <summary>
	/// Result of GetNewTypeid: the child's typeid, its level (the parent's level plus one), and the
	/// parent's soncount with this child counted.
	/// </summary>
	internal class BaseMark
	{
		public string typeid;
		public ulong leveal;
		public int parentsoncount;
	}

	/// <summary>
	/// T is expected to be BTypeFields or EmployeeFields, and the public entry points test the
	/// runtime type. For any other type, Modify and Delete commit without touching rows. All work
	/// runs on the DbHelper passed in, which also carries the transaction.
	/// </summary>
	public class ctl_BaseInfo<T>
	{
		private DbHelper dbHelper;

		public ctl_BaseInfo(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		/// <summary>
		/// Returns the new row's typeid, not its id. The level limit is checked after GetNewTypeid
		/// has locked the parent. A parent at level 5 would give a level 6 child, so the
		/// transaction rolls back.
		/// </summary>
		public string AddBaseinfo(T fields)
		{
			string resultId = string.Empty;
            dbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                BaseMark baseMark = GetNewTypeid(fields);
                if (baseMark.leveal > 5)
                {
                    throw new Exception("已达到最大分层数，不能继续分层！");
                }

                if (fields is BTypeFields)
                    resultId = InsertBType(fields as BTypeFields, baseMark);
                else if (fields is EmployeeFields)
                {
                    resultId = InsertEmployee(fields as EmployeeFields, baseMark);
                }

                // Commits only after the row insert, sibling shift and parent counter update have
                // all succeeded. Any exception above is caught below, rolled back and rethrown
                // unchanged.
                dbHelper.CommitTransaction();
            }
            catch
            {
                dbHelper.RollbackTransaction();
                throw;
            }
            return resultId;
		}

		/// <summary>
		/// Only the columns listed in UpdateBType or UpdateEmployee change; tree position, typeid
		/// and counters stay as they are. Returns true or throws.
		/// </summary>
		public bool ModifyBaseinfo(T fields)
		{
            dbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                if (fields is BTypeFields)
                    UpdateBType(fields as BTypeFields);
                else if (fields is EmployeeFields)
                    UpdateEmployee(fields as EmployeeFields);

                dbHelper.CommitTransaction();
                return true;
            }
            catch
            {
                dbHelper.RollbackTransaction();
                throw;
            }
		}

        /// <summary>
        /// 删除基础数据方法
        /// </summary>
        public bool DeleteBaseinfo(T fields)
        {
            // The check methods use for update, so the rows they read stay locked until this
            // transaction commits or rolls back.
            dbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                if (fields is BTypeFields)
                    DeleteBType(fields as BTypeFields);
                else if (fields is EmployeeFields)
                    DeleteEmployee(fields as EmployeeFields);

                dbHelper.CommitTransaction();
                return true;
            }
            catch
            {
                dbHelper.RollbackTransaction();
                throw;
            }
        }

        //判断某往来单位是否在别的地方用过
        public bool BTypeUsed(ulong id)
        {
            // Id 0 stands for no unit, so it counts as unreferenced. For other ids, a reference
            // does not return true: it throws, and the message carries the label of the first
            // matching table.
            if (id == 0)
                return false;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@usedbtypeid", id);
            // Each branch yields a fixed label when the id appears in that table for the current
            // profile. eshop is searched on both its freight and shop unit columns. Only whether
            // any row comes back matters.
            string strsql = @"select  '采购' a from dlybuy    where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '销售' a from dlysale      where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '往来' a from dlyother     where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '会计凭证' a from dlya         where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '明细' a from bakdly       where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '订单主表' a from dlyndx       where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '借欠' a from lendborrow00 where btypeid = @usedbtypeid and profileid=@profileid limit 1 
                                 union select '网店' a from eshop        where shopFreightId = @usedbtypeid and profileid=@profileid limit 1
                                 union select '网店' a from eshop        where shopBTypeId = @usedbtypeid and profileid=@profileid limit 1
                                 union select '代销' a from commission where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '代销期初' a from inicommission where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '促销' a from promondx where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '促销' a from promoplan where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '会员卡' a from vipcards where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '价格跟踪' a from price where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '订单明细' a from bakdlyorder where btypeid = @usedbtypeid and profileid=@profileid limit 1
                                 union select '网店发货' a from dlyndx_eshoporder_send where freightbtypeid = @usedbtypeid and profileid=@profileid limit 1
                                ";
            DataTable dtb = dbHelper.ExecuteSQL(strsql);
            if (dtb.Rows.Count >= 1)
            {
                throw new Exception(string.Format("在{0}信息中被引用", dtb.Rows[0][0].ToString()));
            }
            return false;
        }

        /// <summary>
        /// 判断某个职员是否已经使用
        /// </summary>
        public bool EmployeeUsed(ulong id)
        {
            // Table references throw just as in BTypeUsed. If there are none, the result tells
            // whether a login user that is not deleted is linked to this employee.
            if (id == 0)
                return false;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@usedetypeid", id);
            string strsql = "select  distinct '采购' a from dlybuy    where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '销售' a from dlysale   where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '往来' a from dlyother  where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '会计凭证' a from dlya      where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '订单明细' a from bakdly    where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '订单' a from dlyndx    where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            // Orders also count the employee when it is stored in the InputNo column, not only in
            // etypeid.
            strsql += " union select '订单' a from dlyndx    where InputNo = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '订单' a from dlyndxorder    where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '网店订单结存' a from eshoporder_post   where etypeid = @usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '促销' a from promondx where etypeid=@usedetypeid and profileid=@profileid limit 1 ";
            strsql += " union select '订单明细' a from bakdlyorder where etypeid=@usedetypeid and profileid=@profileid limit 1 ";
            // Shipping records refer to employees through four columns, and a match in any of them
            // counts.
            strsql += " union select '网店订单发货' a from dlyndx_eshoporder_send where (etypeid=@usedetypeid or sendetypeid=@usedetypeid or assignerId=@usedetypeid or checkGoodsPersonId=@usedetypeid) and profileid=@profileid limit 1 ";
            strsql += " union select '网店退补记录' a from dlyndx_eshoporder_refund where (etypeid=@usedetypeid) and profileid=@profileid limit 1 ";
            strsql += " union select '网店订单发货明细' a from bakdly_eshoporder_send where (etypeid=@usedetypeid) and profileid=@profileid limit 1 ";
            strsql += " union select '网店订单退补明细' a from bakdly_eshoporder_refund where (etypeid=@usedetypeid) and profileid=@profileid limit 1 ";
            DataTable dtb = dbHelper.ExecuteSQL(strsql);
            if (dtb.Rows.Count >= 1)
            {
                throw new Exception(string.Format("在{0}信息中被引用", dtb.Rows[0][0].ToString()));
            }

            //check if the employee has connected with a user
            dbHelper.AddParameter("@id", id);
            return null != dbHelper.ExecuteFirstRowSQL(" select 1 from loginuser where etypeid=@id and deleted=0 limit 1 ");
        }

        /// <summary>
        /// 判断删除职员是否合法
        /// </summary>
        public void EmployeeCheck(ulong id, out ulong parid)
        {
            dbHelper.AddParameter("@id", id);
            // for update locks the row until the transaction ends. Another session cannot delete
            // it, or add children under it through GetNewTypeid, between this check and the soft
            // delete.
            DataTable dtb = dbHelper.ExecuteSQL("select sonnum,parid from employee where id=@id and deleted=0 limit 1 for update");
            // This check on an empty result must come before Rows[0] is read. Empty means the row
            // is gone or already marked deleted.
            AppUtils.CheckError(dtb.Rows.Count == 0, "该职员已经被删除，不能重复删除，请刷新数据后再操作！");

            // sonnum counts live children, and any live child makes the row a category that cannot
            // be deleted.
            int sn = int.Parse(dtb.Rows[0]["sonnum"].ToString());
            // Handed back so the caller can lower the parent's sonnum.
            parid = ulong.Parse(dtb.Rows[0]["parid"].ToString());
            if (sn > 0)
            {
                throw new Exception("此记录为一个类信息，不能删除！");
            }
        }

        /// <summary>
        /// 删除职员
        /// </summary>
        private bool DeleteEmployee(EmployeeFields employeeFields)
        {
            ulong parid;
            // Order matters: EmployeeCheck locks the row and rejects categories before the
            // reference scan runs.
            EmployeeCheck(employeeFields.id, out parid);
            if (EmployeeUsed(employeeFields.id))
            {
                throw new Exception("此职员已经使用，不能删除！");
            }

            dbHelper.AddParameter("@id", employeeFields.id);
            // Only the parent's sonnum is lowered below. soncount stays, so later children keep
            // numbering past this one and never reuse its typeid.
            dbHelper.ExecuteNonQuerySQL("update employee set deleted=1 where id=@id");
            dbHelper.AddParameter("@id", parid);
            dbHelper.ExecuteNonQuerySQL("update employee set sonnum=sonnum-1 where id=@id");

            // Unlike the employee row, its rows in groupmain and groupdetail are removed outright.
            dbHelper.AddParameter("@id", employeeFields.id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(
@"delete from groupmain where etypeid=@id and profileid=@profileid;
                                                            delete from groupdetail where etypeid=@id and profileid=@profileid");
            return true;
        }

        /// <summary>
        /// 判断删除往来单位是否合法
        /// </summary>
        public void BTypeCheck(ulong id, bool checInit, string actionName, out ulong parid)
        {
            dbHelper.AddParameter("@id", id);
            // artotal00 and aptotal00 hold the opening amounts checked below, and issys marks
            // system rows.
            DataTable dtb = dbHelper.ExecuteSQL("select sonnum,parid,artotal00,aptotal00,issys from btype where id=@id and deleted=0 limit 1 for update");
            AppUtils.CheckError(dtb.Rows.Count == 0, "该往来单位已经被删除，操作失败，请刷新数据后再操作！");

            int sn = int.Parse(dtb.Rows[0]["sonnum"].ToString());
            bool issys = bool.Parse(dtb.Rows[0]["issys"].ToString());
            parid = ulong.Parse(dtb.Rows[0]["parid"].ToString());
            // System rows block only the delete action. For other actions the method still checks
            // children and, when checInit is true, opening amounts.
            if (issys && actionName == "删除")
                throw new Exception("此记录为系统记录，不能删除！");

            if (sn > 0)
            {
                throw new Exception(string.Format("此记录为一个类信息，不能{0}！", actionName));
            }
            // With checInit false, the opening amounts are not examined.
            if (!checInit)
                return;

            decimal ar = decimal.Parse(dtb.Rows[0]["artotal00"].ToString());
            decimal ap = decimal.Parse(dtb.Rows[0]["aptotal00"].ToString());
            // Any non-zero amount, positive or negative, blocks the action. For example, artotal00
            // = -10 and aptotal00 = 0 still throws.
            if (ar != 0 || ap != 0)
            {
                throw new Exception(string.Format("此往来单位存在期初数据，不能{0}！", actionName));
            }
        }

        /// <summary>
        /// 删除往来单位
        /// </summary>
        private bool DeleteBType(BTypeFields btypeFields)
        {
            ulong parid;
            // checInit is true here, so deleting a unit with opening amounts is refused.
            BTypeCheck(btypeFields.id, true, "删除", out parid);

            if (BTypeUsed(btypeFields.id))
            {
                throw new Exception("此往来单位已经使用，不能删除！");
            }

            dbHelper.AddParameter("@id", btypeFields.id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Refuses deletion while a live eshop row names this unit as its shop unit.
            if (null != dbHelper.ExecuteScalerSQL("select id from eshop where shopbtypeid=@id and profileid=@profileid and deleted=0"))
                throw new Exception("此记录还有相关数据，不能删除!");
            dbHelper.AddParameter("@btypeid", btypeFields.id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Freight fee settings and price rows for the unit are removed outright, while the
            // btype row itself is only marked deleted.
            dbHelper.ExecuteNonQuerySQL(@"delete from freightfee_config where btypeid=@btypeid and profileid=@profileid;
                   delete from freightfee_configdetail where btypeid=@btypeid and profileid=@profileid;");
            dbHelper.AddParameter("@id", btypeFields.id);
            dbHelper.ExecuteNonQuerySQL("update btype set deleted=1 where id=@id" +
                ";delete from price where btypeid=@id");
            dbHelper.AddParameter("@id", parid);
            // As with employees, only sonnum drops, so typeid numbering based on soncount
            // continues past deleted children.
            dbHelper.ExecuteNonQuerySQL("update btype set sonnum=sonnum-1 where id=@id");

            return true;
        }



		/// <summary>
		/// 根据typeid获得id
		/// </summary>
		private ulong GetIDbyTypeid(string typeid, string tableName)
		{
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@typeid", typeid);
			// With no matching typeid in the profile, Rows[0] throws and the surrounding
			// transaction rolls back. The id is unboxed with a direct cast, so the column must
			// come back as a ulong.
			DataTable dtb = dbHelper.ExecuteSQL("select id,soncount, leveal from " + tableName + " where profileid=@profileid and typeid=@typeid");
			return (ulong) dtb.Rows[0]["id"];
		}

        public void CheckBTypeName(ulong id, string fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // id<>@id leaves out the row being edited. Inserts pass 0, so every live unit in the
            // profile is compared.
            if (null != dbHelper.ExecuteScalerSQL(
              "select id from btype where id<>@id and fullname=@fullname and profileid=@profileid and deleted=0 limit 1"))
            {
                throw new Exception("单位全名不能重复！");
            }
        }
		/// <summary>
		/// 新建往来单位
		/// </summary>
		private string InsertBType(BTypeFields btypeFields, BaseMark baseMark)
		{
			// Callers may send only partypeid, and the parent id is then resolved from it.
			if (btypeFields.parid == 0)
				btypeFields.parid = GetIDbyTypeid(btypeFields.partypeid, "btype");
            // A parent that is referenced elsewhere cannot receive children, and BTypeUsed reports
            // that by throwing.
            if (BTypeUsed(btypeFields.parid))
            {
                throw new Exception("此往来单位已经使用，不能分类！");
            }

            CheckBTypeName(0, btypeFields.fullname);
            AreaEditHelper.CheckUsercode(dbHelper, 0, btypeFields.usercode, "btype");

            #region 判断父类往来类型是否含有其他数据
			dbHelper.AddParameter("@id", btypeFields.parid);
			// A parent carrying opening amounts cannot receive children. Unlike BTypeCheck, this
			// query does not filter on deleted.
			DataTable dtb = dbHelper.ExecuteSQL("select artotal00,aptotal00 from btype where id=@id limit 1");
			decimal ar = decimal.Parse(dtb.Rows[0]["artotal00"].ToString());
			decimal ap = decimal.Parse(dtb.Rows[0]["aptotal00"].ToString());
			if (ar != 0 || ap != 0)
			{
                throw new Exception("此往来单位存在期初数据，不能分类！");
			}
            #endregion

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@typeid", baseMark.typeid);
            // Refuses when a live row in the profile already holds the generated typeid.
            IHashObject obj = dbHelper.SelectFirstRow("select 1 from btype where profileid=@profileid and typeid=@typeid and deleted=0");

            if (obj != null)
                throw new Exception("已经存在相同的单位TypeId,请重试！");

            #region 处理新增数据
			btypeFields.id = DbHelper.NewCuid();
			btypeFields.typeid = baseMark.typeid;
			btypeFields.leveal = baseMark.leveal;
            btypeFields.profileid = AppUtils.GetProfileId();

            // Default position is the child number minus one. Example: typeid 0000100003 gives 3,
            // so rowindex is 2 and the new row gets 3.
            int rowindex = GetTypeIdNumber(btypeFields.typeid) - 1;
            // With a selected sibling, the new row goes right after it: that sibling's rowindex is
            // read under a row lock and used instead.
            if (!string.IsNullOrEmpty(btypeFields.selectedTypeid))
            {
                dbHelper.AddParameter("@typeid", btypeFields.selectedTypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                rowindex = dbHelper.ExecuteIntSQL(
@"select rowindex
                      from btype 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
            }

            btypeFields.rowindex = rowindex + 1;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rowindex", rowindex);
            dbHelper.AddParameter("@parid", btypeFields.parid);
            // Opens the slot by moving each live sibling under the same parid whose rowindex is
            // above the chosen value up by one. This must run before the insert, or the new row
            // would be shifted too.
            dbHelper.ExecuteNonQuerySQL(
@"update btype set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");

            // keys and values match by position, so both arrays must change together. New rows
            // start with soncount and sonnum 0, not deleted, empty fax and postcode, and zero
            // ArTotal and ApTotal.
            string[] keys ={ "id","typeid","partypeid","soncount","sonnum","fullname","name","usercode","taxnumber"
            ,"telandaddress","person","area","bankandacount","comment","leveal","parid","profileid","deleted","fax",
            "postcode", "ArTotal","ApTotal", "namepy","phone","email","rowindex", "areatypeid", "changeday", "changerate",
            "isfreight"};
            object[] values ={ btypeFields.id,btypeFields.typeid,btypeFields.partypeid,0,0,btypeFields.fullname,btypeFields.name
            ,btypeFields.usercode,btypeFields.taxnumber,btypeFields.telandaddress,btypeFields.person,btypeFields.area,
            btypeFields.bankandacount,btypeFields.comment,btypeFields.leveal,btypeFields.parid,btypeFields.profileid,0,"","",0,0,
            btypeFields.namepy, btypeFields.phone,btypeFields.email, btypeFields.rowindex,btypeFields.areatypeid,btypeFields.changeday,
            btypeFields.changerate, btypeFields.isfreight
            };
            dbHelper.Insert("BType", keys, values);
            #endregion
            dbHelper.AddParameter("@partypeid", btypeFields.partypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Raising both counters on the parent, found by typeid, records the new child:
            // soncount feeds the next typeid and sonnum marks the parent as a category.
            string strsql = @"update btype set soncount=soncount+1,sonnum=sonnum+1 where typeid = @partypeid and profileid = @profileid";
            dbHelper.ExecuteNonQuerySQL(strsql);
            return btypeFields.typeid;
        }

        /// <summary>
        /// 得到typeid后5位的数值
        /// </summary>
        /// <param name="typeId">typeid</param>
        private int GetTypeIdNumber(string typeId)
        {
            // Reads the last five-digit segment, which is the position among siblings. Example:
            // 0000100012 gives 12. A typeid shorter than five characters makes Substring throw.
            string lastNumber = typeId.Substring(typeId.Length - 5, 5);
            return Convert.ToInt32(lastNumber);
        }
		/// <summary>
		/// 新建职员
		/// </summary>
		private string InsertEmployee(EmployeeFields employeeFields, BaseMark baseMark)
		{
			if (employeeFields.parid == 0)
				employeeFields.parid = GetIDbyTypeid(employeeFields.partypeid, "Employee");
            // The root typeid 00000 skips the usage check; any other parent must not be in use.
            if (employeeFields.partypeid != "00000" && EmployeeUsed(employeeFields.parid))
            {
                throw new Exception("此职员已经使用，不能分类！");
            }

            dbHelper.AddParameter("@fullname", employeeFields.fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Any employee in the profile with deleted<>1 and the same fullname blocks the insert.
            if (null != dbHelper.ExecuteFirstRowSQL("select id from employee where fullname=@fullname and deleted<>1 and profileid=@profileid"))
            {
                throw new Exception("已经存在同名的职员！");
            }
            AreaEditHelper.CheckUsercode(dbHelper, 0, employeeFields.usercode, "employee");
            
            //处理新增数据
			employeeFields.id = DbHelper.NewCuid();
			employeeFields.typeid = baseMark.typeid;
			employeeFields.leveal = baseMark.leveal;
            employeeFields.profileid = AppUtils.GetProfileId();
            int rowindex = GetTypeIdNumber(employeeFields.typeid) - 1;
            if (!string.IsNullOrEmpty(employeeFields.selectedTypeid))
            {
                dbHelper.AddParameter("@typeid", employeeFields.selectedTypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                rowindex = dbHelper.ExecuteIntSQL(
@"select rowindex
                      from employee 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
            }

            employeeFields.rowindex = rowindex + 1;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rowindex", rowindex);
            dbHelper.AddParameter("@parid", employeeFields.parid);
            dbHelper.ExecuteNonQuerySQL(
@"update employee set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");
            // Matched to values by position. Department, Pay and Incumbency start at 0, and
            // Address, Birthday and Email start empty.
            string[] keys ={ "typeId","parTypeId","leveal","soncount","sonnum","FullName","Name","UserCode","Department",
						 "Tel","Address","Comment","deleted","Pay","Incumbency","Birthday","Email","id","parid","profileid","namepy","deptid", "rowindex"
					 };
            object[] values ={ employeeFields.typeid,employeeFields.partypeid,employeeFields.leveal,0,0,employeeFields.fullname,
						employeeFields.name,employeeFields.usercode,0,employeeFields.tel,"",employeeFields.comment,
						0,0,0,"","",employeeFields.id,employeeFields.parid,employeeFields.profileid,employeeFields.namepy,employeeFields.deptid,
                        employeeFields.rowindex
					 };
            dbHelper.Insert("Employee", keys, values);
            dbHelper.AddParameter("@partypeid", employeeFields.partypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			string strsql = @"update Employee set soncount=soncount+1,sonnum=sonnum+1 where typeid = @partypeid and profileid = @profileid";
			dbHelper.ExecuteNonQuerySQL(strsql);
            return employeeFields.typeid;
		}

		/// <summary>
		/// 修改职员
		/// </summary>
		private void UpdateEmployee(EmployeeFields employeeFields)
		{
            dbHelper.AddParameter("@fullname", employeeFields.fullname);
            dbHelper.AddParameter("@id", employeeFields.id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Excludes the employee's own id, so saving an unchanged name passes.
            if (null != dbHelper.ExecuteFirstRowSQL("select id from employee where id<>@id and fullname=@fullname and deleted<>1 and profileid=@profileid"))
			{
                throw new Exception("已经存在同名的职员！");
			}
            AreaEditHelper.CheckUsercode(dbHelper, DbHelper.ParseCuid(Convert.ToString(employeeFields.id)), employeeFields.usercode, "employee");
			// Only these columns are sent to Update. Typeid, parent, level, rowindex and counters
			// are not among them.
			string[] keys = { "id", "fullname", "name", "usercode", "namepy", "tel", "comment", "deptid" };
			HashObject mainrow = new HashObject();
            ((Dictionary<string, object>)mainrow).Add("id", employeeFields.id);
            ((Dictionary<string, object>)mainrow).Add("fullname", employeeFields.fullname);
            ((Dictionary<string, object>)mainrow).Add("name", employeeFields.name);
            ((Dictionary<string, object>)mainrow).Add("usercode", employeeFields.usercode);
            ((Dictionary<string, object>)mainrow).Add("tel", employeeFields.tel);
            ((Dictionary<string, object>)mainrow).Add("comment", employeeFields.comment);
            ((Dictionary<string, object>)mainrow).Add("namepy", employeeFields.namepy);
            ((Dictionary<string, object>)mainrow).Add("deptid", employeeFields.deptid);
            dbHelper.Update("Employee", keys, mainrow);
		}

		/// <summary>
		/// 修改往来单位
		/// </summary>
		private void UpdateBType(BTypeFields btypeFields)
		{
            //check name availability
            CheckBTypeName(btypeFields.id, btypeFields.fullname);
            // The own id is passed so the usercode check can skip this row, as CheckBTypeName does
            // for the name.
            AreaEditHelper.CheckUsercode(dbHelper, DbHelper.ParseCuid(Convert.ToString(btypeFields.id)), btypeFields.usercode, "btype");

            // Only these columns are sent to Update, so tree position, counters and isfreight stay
            // as inserted.
            string[] keys = { "id","fullname", "name", "usercode","namepy", "phone", "email","taxnumber", "telandaddress", 
                              "person", "area","bankandacount", "comment", "areatypeid", "changeday", "changerate"
                            };
            HashObject mainrow = new HashObject();
            ((Dictionary<string, object>)mainrow).Add("id", btypeFields.id);
            ((Dictionary<string, object>)mainrow).Add("fullname",btypeFields.fullname);
            ((Dictionary<string, object>)mainrow).Add("name",btypeFields.name);
            ((Dictionary<string, object>)mainrow).Add("usercode",btypeFields.usercode);
            ((Dictionary<string, object>)mainrow).Add("taxnumber",btypeFields.taxnumber);
            ((Dictionary<string, object>)mainrow).Add("telandaddress",btypeFields.telandaddress);
            ((Dictionary<string, object>)mainrow).Add("person",btypeFields.person);
            ((Dictionary<string, object>)mainrow).Add("area",btypeFields.area);
            ((Dictionary<string, object>)mainrow).Add("bankandacount",btypeFields.bankandacount);
            ((Dictionary<string, object>)mainrow).Add("comment",btypeFields.comment);
            ((Dictionary<string, object>)mainrow).Add("namepy", btypeFields.namepy);
            ((Dictionary<string, object>)mainrow).Add("phone",btypeFields.phone);
            ((Dictionary<string, object>)mainrow).Add("email",btypeFields.email);
            ((Dictionary<string, object>)mainrow).Add("areatypeid",btypeFields.areatypeid);
            ((Dictionary<string, object>)mainrow).Add("changeday",btypeFields.changeday);
            ((Dictionary<string, object>)mainrow).Add("changerate",btypeFields.changerate);
            dbHelper.Update("BType", keys, mainrow);
		}
		/// <summary>
		/// 获取father的下一个typeid
		/// </summary>
		private BaseMark GetNewTypeid(T Fields)
		{
			string typeid = "";
			ulong leveal = 0;

			string strsql = "";
            // The parent is locked with for update, so inserts under the same parent run one after
            // another, and each reads the soncount left by the one before.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dtb = null;
			if (Fields is BTypeFields)
			{
				dbHelper.AddParameter("@partypeid", (Fields  as BTypeFields).partypeid.ToString());
                // The parent must be live and not stopped (isstop=0).
                strsql = "select typeid,soncount,leveal from btype where isstop=0 and deleted=0 and typeid = @partypeid and profileid = @profileid for update";
                dtb = dbHelper.ExecuteSQL(strsql);
                AppUtils.CheckError(dtb.Rows.Count == 0, "不能添加往来单位，父类已经停用或被删除，请刷新数据后再操作！");
			}
			else if (Fields is EmployeeFields)
			{
				dbHelper.AddParameter("@partypeid", (Fields as EmployeeFields).partypeid.ToString());
                strsql = "select typeid,soncount,leveal from Employee where isstop=0 and deleted=0 and typeid = @partypeid and profileid = @profileid for update";
                dtb = dbHelper.ExecuteSQL(strsql);
                AppUtils.CheckError(dtb.Rows.Count == 0, "不能添加职员，父类已经被停用或删除，请刷新数据后再操作！");
			}
            DataRow rw = dtb.Rows[0];
            // Example: parent 00001 with soncount 2 gives child 0000100003, one level below the
            // parent.
            typeid = GetTypeid(rw["typeid"].ToString(), int.Parse(rw["soncount"].ToString()));
            leveal = ulong.Parse(rw["leveal"].ToString());
			leveal += 1;
			// parentsoncount is the parent's soncount with this child counted.
			return new BaseMark() { typeid = typeid, leveal = leveal, parentsoncount = (Convert.ToInt32(rw["soncount"]) + 1) };
		}
		/// <summary>
		/// 根据father的typeid获得下一个typeid
		/// </summary>
		private string GetTypeid(string typeid, int soncount)
		{
			// The new segment is soncount plus one, padded to five digits. The root typeid 00000
			// is dropped, so top-level children get plain five-digit ids. Example: root with
			// soncount 4 gives 00005.
			soncount++;
			string childNumber = soncount.ToString("00000");
			if (typeid == "00000")
			{
				typeid = "";
			}
            return typeid + childNumber;
		}
	}
}
