/*
 * Inserts and updates account (AType) tree rows through a DbHelper supplied by the caller, so its
 * parameters and any transaction belong to the caller. InsertAType locks the parent row and
 * derives the child's level and typeid from it. It checks the full name is unique within the
 * branch, shifts sibling rowindex values to open a slot, inserts the row and then bumps the
 * parent's counters. The FOR UPDATE locks hold only while the caller's connection is inside a
 * transaction. UpdateAType repeats the code and name checks and writes only the editable columns.
 */
using System;
using Carpa.Web.Script;
using Narnia.Common;
using System.Data;

namespace Narnia.BaseInfo
{
    public class ATypeEditHelper
    {
        public ATypeEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Not created or disposed here; the constructor's caller owns it.
        /// </summary>
        DbHelper dbHelper;

        /// <summary>
        /// 添加科目信息
        /// </summary>
        /// <param name="dataFields">填写的科目详细信息</param>
        /// <param name="parTypeId">父类的编码</param>
        /// <returns>新增的科目编号</returns>
        public string InsertAType(HashObject AType, String selectedTypeId, UInt64 parId, string parTypeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            AreaEditHelper.CheckUsercode(dbHelper, 0, (String)AType["usercode"], "atype");


            DataTable dataTable;
            // A nonzero parId finds the parent by id; zero finds it by profile and parTypeId
            // instead.
            if (parId != 0)
            {
                dbHelper.AddParameter("@id", parId);
                dataTable = dbHelper.ExecuteSQL(
                    "select id,soncount, leveal from AType where id=@id and deleted=0 for update");
            }
            else
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", parTypeId);
                dataTable = dbHelper.ExecuteSQL(
                    "select id,soncount, leveal from AType where profileid=@profileid and typeid=@typeid and deleted=0 for update");
            }
            AppUtils.CheckError(dataTable.Rows.Count == 0, "不能添加科目，父类已经被删除，请刷新数据后再操作！");
            // parId becomes the locked row's id, so the later sibling shift and the parent update
            // work even when the parent was found by typeid.
            parId = (ulong)dataTable.Rows[0]["id"];

            // The child level is the parent level plus one; a parent at level 5 would give 6 and
            // throws.
            Int16 leveal = (Int16)dataTable.Rows[0]["leveal"];
            leveal++;
            if (leveal > 5)
            {
                throw new Exception("已达到最大分层数，不能继续分层！");
            }
            dbHelper.AddParameter("@level", leveal);
            dbHelper.AddParameter("@partypeid", parTypeId);
            dbHelper.AddParameter("@fullname", AType["fullname"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The name check covers rows whose partypeid starts with the first 10 characters of
            // parTypeId; with "000010000300002" the prefix is "0000100003".
            string sql = "SELECT COUNT(0) FROM atype WHERE profileid = @profileid and partypeid like concat(left(@partypeid,10),'%')  AND FullName = @fullname And deleted = 0";
            bool isRepeat = !(0 == dbHelper.ExecuteIntSQL(sql));
            AppUtils.CheckError(isRepeat, "科目全名重复");


            Int32 soncount = (Int32)dataTable.Rows[0]["soncount"];
            soncount++;
            // typeid is the parent typeid plus soncount+1 in five digits; parent "00003" with
            // soncount 7 gives "0000300008", and root "00000" adds no prefix.
            string typeid = soncount.ToString("00000");
            if (parTypeId != "00000")
            {
                typeid = parTypeId + typeid;
            }
            AType["id"] = DbHelper.NewCuid();
            AType["typeid"] = typeid;
            AType["leveal"] = leveal;
            AType["partypeid"] = parTypeId;
            AType["parid"] = parId;
            AType["sonnum"] = 0;
            AType["soncount"] = 0;
            AType["total"] = 0;
            AType["total00"] = 0;
            AType["sysrow"] = 0;
            AType["deleted"] = 0;
            AType["ufusercode"] = "";
            AType["atypecw"] = "";
            AType["profileid"] = AppUtils.GetProfileId();

            // By default the new row goes after the parent's existing children at rowindex
            // soncount; a selected sibling puts it right after that sibling's rowindex.
            Int32 rowindex = soncount - 1;
            if (!string.IsNullOrEmpty(selectedTypeId))
            {


                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                rowindex =
                    dbHelper.ExecuteIntSQL(@"select rowindex
                      from atype 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");

            }
            AType["rowindex"] = rowindex + 1;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Siblings above the chosen rowindex move up by one, freeing rowindex+1 for the new
            // row.
            dbHelper.AddParameter("@rowindex", rowindex);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.ExecuteNonQuerySQL(
                @"update atype set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");

            // ufusercode and atypecw are set on the hash above but are not in this list, so the
            // insert does not write them.
            string[] fieldNames = new string[]{ 
                "id", "typeid", "partypeid", "fullname" ,"name", "usercode",
                "sonnum", "soncount", "namepy", "total", "total00",
                "sysrow", "deleted", "comment", "leveal", "parid", "profileid","rowindex"};
            dbHelper.Insert("AType", fieldNames, AType);

            dbHelper.AddParameter("@id", parId);
            // soncount increments with sonnum because it feeds the next child's typeid.
            dbHelper.ExecuteNonQuerySQL(@" update AType set sonnum=sonnum+1, soncount=soncount+1 where id=@id");
            return typeid;
        }

        /// <summary>
        /// 修改科目信息
        /// </summary>
        /// <param name="dataFields">科目的新数据</param>
        public void UpdateAType(HashObject AType)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            // The usercode check excludes this row's own id, so keeping the same code passes.
            AreaEditHelper.CheckUsercode(dbHelper, DbHelper.ParseCuid((String)AType["id"]), (String)AType["usercode"],"atype");

            dbHelper.AddParameter("@level", AType["leveal"]);
            dbHelper.AddParameter("@partypeid", AType["partypeid"]);
            dbHelper.AddParameter("@fullname", AType["fullname"]);
            dbHelper.AddParameter("@id", AType["id"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Same branch-prefix name check as the insert, excluding the row being edited.
            string sql = "SELECT COUNT(0) FROM atype WHERE profileid = @profileid and partypeid like concat(left(@partypeid,10),'%')  AND FullName = @fullname And deleted = 0 and id <> @id";
            bool isRepeat = !(0 == dbHelper.ExecuteIntSQL(sql));
            AppUtils.CheckError(isRepeat, "科目全名重复");
           
            // Only these columns are written; typeid, level, parent and rowindex keep their stored
            // values.
            string[] fieldNames = new string[]
			{
				"id", "fullname" , "name","usercode",
				"comment","namepy"
			};

            dbHelper.Update("AType", fieldNames, AType);
        }



        /// <summary>
        /// 检查科目全名是否重复
        /// </summary>
        private void CheckATypeName(ulong id, string fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable table =
                dbHelper.ExecuteSQL(
                @"select id from AType where deleted<>1 and profileid=@profileid and id<>@id and fullname=@fullname limit 1");
            if (table.Rows.Count == 1)
                throw new Exception("科目全名不能重复！");
        }


    }
}
