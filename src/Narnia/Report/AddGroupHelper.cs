/*
 * Writes report groups for the current profile. CreateGroup inserts a groupmain row owned by the
 * logged-in user after a duplicate-name check, and CreateDetails fills groupdetail for kind "A"
 * from a range of atype rows. UpdateGroup renames a group after checking the new name across the
 * profile. The caller passes in the DbHelper and controls its lifetime.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.Report
{
    public class AddGroupHelper
	{
        private DbHelper dbHelper;
        public AddGroupHelper(DbHelper dbHelper)
		{
            this.dbHelper = dbHelper;
		}

        /// <summary>
        /// 创建组名以及插入操作在groupmain表中
        /// </summary>
        public IHashObject CreateGroup(string name, string kind)
        {
           // A duplicate means a row with the same owner, profile, kind and name, so the same name
           // may exist for another user or another kind.
           string sql =@"select * from groupmain where etypeid=@id and profileid=@profileid and kind=@kind and name=@name ";

            dbHelper.AddParameter("@kind", kind);
            dbHelper.AddParameter("@id", AppUtils.CurrentSession["LoginUserId"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@name", name);
            IHashObjectList selectData = dbHelper.Select(sql);
            IHashObject main = new HashObject();
            if (selectData.Count > 0)
            {
                throw new Exception("已存在一个相同组名");
            }
        
            if (selectData.Count == 0)
            {            
                // The id is generated here with DbHelper.NewCuid and returned in main, which Save
                // hands on to CreateDetails.
                main["id"] = DbHelper.NewCuid();
                main["name"] = name;
                main["kind"] = kind;         
                main["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                main["profileid"] = AppUtils.GetProfileId();                     
                dbHelper.Insert("groupmain", main); 
            }
          return main;
        }
       /// <summary>
        /// 添加到明细抽取商品字表出来
       /// </summary>
        public void CreateDetails(string kind,IHashObject group)
        {           
            string sql = "";               
            // Only kind "A" gets detail rows; a group of any other kind is left with none.
            if (kind == "A")
            {
                // Picks leaf rows (sonnum=0) that are not deleted and whose typeId starts with
                // either prefix, leaving out the row whose typeId equals the first prefix itself.
                sql = @"select fullname,id,id as  typeid  from atype
                                where (atype.typeId like '0000100004%' or atype.typeId like '0000100003%' ) 
                                            and profileid=@profileid and typeid !='0000100004' and deleted=0 and sonnum=0";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                System.Data.DataTable infoAtype=dbHelper.ExecuteSQL(sql);
                // A single HashObject is reused for every insert. All five keys are overwritten on
                // each pass, so no value carries over from the previous row.
                IHashObject detail = new HashObject();
                foreach (DataRow row in infoAtype.Rows)
                {
                    detail["groupid"] = group["id"];
                    detail["typeid"] = row["typeid"];
                    // Every detail starts unchecked.
                    detail["checked"] = "0";
                    detail["etypeid"] = AppUtils.CurrentSession["LoginUserId"];
                    detail["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("groupdetail", detail); 
                }
            }
           
        }
        /// <summary>
        /// 更新组名
        /// </summary>
        public IHashObject UpdateGroup(string name, string gid)
        {
            string sql = @"select * from groupmain where  name=@name and profileid=@profileid ";
            dbHelper.AddParameter("@name", name);
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            IHashObjectList selectData = dbHelper.Select(sql);
            IHashObject main = new HashObject();
            // This check spans the whole profile, unlike CreateGroup. Renaming a group to its own
            // current name passes, because the single match has id equal to gid. A match on any
            // other group, or two matches, is rejected.
            if (selectData.Count > 1 || (selectData.Count==1&&selectData[0]["id"].ToString()!=gid))
            {
                throw new Exception("已存在一个相同组名");
            }

            dbHelper.AddParameter("@id",gid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The stored row is reloaded so Update writes all of its columns back, keyed on id,
            // with only name changed.
            main = dbHelper.SelectFirstRow("select * from groupmain where  id=@id and profileid=@profileid ");
            main["name"] = name;               
            dbHelper.Update("groupmain", "id", main);
            return main;
        }
	}
}
