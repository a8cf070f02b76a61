/*
 * Adds and edits warehouse rows in the Stock table, which form a tree of parent and child types.
 * InsertKType checks the full name and user code and locks the parent row. It derives the new
 * row's type code and level from the parent's counters, shifts sibling row order to make room,
 * inserts the row and then bumps the parent's counters. UpdateKType rewrites only the editable
 * text columns. Both work through the DbHelper given to the constructor.
 */
using System;
using System.Web.Services;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;
using System.Web.Services.Protocols;
using Narnia.Common;

namespace Narnia.BaseInfo
{
    public class KTypeEditHelper
    {
        DbHelper dbHelper;
        public KTypeEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public string InsertKType(HashObject KType, string selectedTypeId, ulong parId, string parTypeId)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            //先检查是否全名重复，再检查父类是否已经被停用了
            this.CheckKTypeName(0, (string)KType["fullname"]);
            AreaEditHelper.CheckUsercode(dbHelper, 0, (string)KType["usercode"], "stock");
            DataTable dtPar;
            // A nonzero parId finds the parent by id; zero finds it by parent type code within the
            // current profile. Either way the parent must be live and not stopped. FOR UPDATE
            // holds the row, so two inserts cannot read the same soncount.
            if (parId != 0)
            {
                dbHelper.AddParameter("@id", parId);
                dtPar = dbHelper.ExecuteSQL(@"select id,soncount, leveal from Stock where id=@id and 
                        deleted=0 and isstop=0 for update");//这里一定要锁一行
            }
            else
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", parTypeId);
                dtPar = dbHelper.ExecuteSQL(@"select id,soncount, leveal from Stock where profileid=@profileid and 
                          typeid=@typeid and deleted=0 and isstop=0 for update");
            }
            AppUtils.CheckError(dtPar.Rows.Count == 0, "不能添加仓库，父类已经被停用或删除，请刷新数据后再操作！");
            // parId is replaced with the parent's real id, which matters when the parent was found
            // by code.
            parId = (ulong)dtPar.Rows[0]["id"];
            short leveal = (short)dtPar.Rows[0]["leveal"];
            leveal++;
            // Levels above 5 are refused: a child of a level-5 parent would get level 6, and that
            // throws.
            if (leveal > 5)
            {
                throw new Exception("已达到最大分层数，不能继续分层！");
            }

            int soncount = (int)dtPar.Rows[0]["soncount"];
            soncount++;
            // The parent's soncount plus one, padded to five digits, is the child's own code:
            // soncount 3 gives 00004.
            string typeid = soncount.ToString("00000");

            // Children of the root code 00000 keep the bare five digits. Other children get the
            // parent code prefixed, so parent 00002 yields 0000200004 and each level adds five
            // digits.
            if (parTypeId != "00000")
            {
                typeid = parTypeId + typeid;
            }

            KType["id"] = DbHelper.NewCuid();
            KType["typeid"] = typeid;
            KType["leveal"] = leveal;
            KType["partypeid"] = parTypeId;
            KType["parid"] = parId;
            KType["sonnum"] = 0;
            KType["soncount"] = 0;
            KType["deleted"] = 0;
            KType["profileid"] = AppUtils.GetProfileId();
            // By default selindex equals the parent's old soncount, so the new row is placed after
            // it. When a row is selected, that row's rowindex is used instead and the new row goes
            // right after it.
            int selindex = soncount - 1;
            if (!string.IsNullOrEmpty(selectedTypeId))
            {
                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                selindex = dbHelper.ExecuteIntSQL(@"select rowindex
                      from stock 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");//锁一行
            }
            KType["rowindex"] = (selindex + 1);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rowindex", selindex);
            dbHelper.AddParameter("@parid", parId);
            // Rows under the same parent with a rowindex above selindex move down by one, which
            // frees selindex + 1 for the new row; rows under other parents keep their numbers.
            dbHelper.ExecuteNonQuerySQL(@"update stock set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");
            string[] fields = new string[] { "id", "typeid", "partypeid", "fullname", "name", "usercode", "sonnum", "soncount", "deleted", "rowindex", "comment", "leveal", "parid", "profileid", "namepy", "address", "zip", "contactor", "phone" };
            dbHelper.Insert("Stock", fields, KType); //写入数据库
            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            limitPower.ClearLimitSession(BaseInfoType.Stock);
            dbHelper.AddParameter("@id", parId);
            // The parent's counters are bumped after the insert, so the next child reads a
            // soncount that is one higher.
            dbHelper.ExecuteNonQuerySQL(" update Stock set sonnum=sonnum+1, soncount=soncount+1 where id=@id");
            return typeid;
        }

        public void UpdateKType(HashObject KType)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            //检查全名是否重复
            this.CheckKTypeName(ulong.Parse(KType["id"].ToString()), (string)KType["fullname"]);
            // The name and code are rechecked against the other rows, with the row's own id passed
            // so it does not clash with itself.
            AreaEditHelper.CheckUsercode(dbHelper, DbHelper.ParseCuid((string)KType["id"]), (string)KType["usercode"], "stock");
            string[] fields = new string[] { "id", "fullname", "name", "usercode", "comment", "namepy", "address", "zip", "contactor", "phone" };
            dbHelper.Update("Stock", fields, KType); //修改数据
        }

        private void CheckKTypeName(ulong id, string fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // id <> @id excludes the row being edited; insert passes 0, so every live row of the
            // profile counts. deleted<>1 means rows with any other deleted value still block the
            // name.
            DataTable dt = dbHelper.ExecuteSQL(@"select id from Stock where id<>@id  and profileid=@profileid and fullname=@fullname and deleted<>1 limit 1");
            if (dt.Rows.Count == 1)
            {
                throw new Exception("仓库全名不能重复！");
            }
        }
    }
}
