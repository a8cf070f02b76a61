/*
 * Backs the dialog that creates or renames a report group. Initialize takes name and id from the
 * request when editing and leaves them empty for a new group. Save creates the group and its
 * detail rows, and Update renames an existing one. Each call works through AddGroupHelper on its
 * own DbHelper.
 */
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.Report
{
	[NeedLogin]
	public class AddGroup : Page
	{
        public override void Initialize()
        {
            base.Initialize();
            if (Request["name"] != null)
            {
                Context["name"] = Request["name"];
                Context["id"] = Request["id"];
            }
            else
            {
                Context["name"] = "";
                Context["id"] = "";
            }
        }
		[WebMethod]

		public IHashObject Save(string name,string kind)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
                AddGroupHelper helper = new AddGroupHelper(dbHelper);
                IHashObject main= helper.CreateGroup(name,kind);
                // CreateDetails receives the row just inserted so it can use the new group id as
                // groupid.
                helper.CreateDetails(kind,main);
                return main;
			}
		}
        /// <summary>
        /// 更新组名
        /// </summary>
		[WebMethod]

		public IHashObject Update(string name, string gid)
		{
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AddGroupHelper helper = new AddGroupHelper(dbHelper);
                return helper.UpdateGroup(name,gid);
            }
        }
	}


}
