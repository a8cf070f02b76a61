/*
 * Builds a lazily expanded area tree. On page initialization it copies the rows whose parentid is
 * 1 from AreaData.GetAreas into a fixed-schema table that has a haschild flag, and publishes that
 * table as a DbTreeDataSource under Context["treeDataSource"]. When a node is expanded,
 * GetChildData fetches that node's children and turns each one into a NodeData. A child's haschild
 * flag is worked out by looking for rows in the full area table that name it as their parent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;

using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Script.Mvc;
using Narnia.Common;
using System.Data;


namespace Narnia.EShop
{
    /// <summary>
    /// AreaSelector 的摘要说明
    /// 区域选择控件(已停用)
    /// </summary>
    [NeedLogin]
    public class AreaSelector : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

            DataTable dt = GetFirstLevelData();

            // The tree reads its label, key and parent from the name, id and parentid columns; the
            // trailing 1 is the same parentid value that GetFirstLevelData filters on.
            DbTreeDataSource ds = new DbTreeDataSource(dt, "name", "id", "parentid", 1);

            Context["treeDataSource"] = ds;
        }

        [WebMethod]
        public IList<NodeData> GetChildData(int parentid)
        {
            // The full area table is needed only so that BuildNodeData can check whether each
            // child has children of its own.
            DataTable dt = AreaData.GetAreas();
            IList<NodeData> list = new List<NodeData>();
            DataTable dtc = AreaData.GetChidrenById(parentid.ToString());

            foreach (DataRow dr in dtc.Rows)
            { 
                list.Add(BuildNodeData(dt, dr));
            }

            return list;
        }

        private NodeData BuildNodeData(DataTable dt, DataRow dr)
        {
            NodeData nd = new NodeData();
            nd._text = dr["name"].ToString();
            nd._data.id = dr["id"].ToString();
            nd._data.name = dr["name"].ToString();
            nd._data.parentid = dr["parentid"].ToString();

            // haschild is true when any row in the full table has this row's id as its parentid.
            // For example, node id 5 gets true if some row has parentid 5, and false if none does.
            if (dt.Select("parentid='" + dr["id"].ToString() + "'").Length > 0)
                nd._data.haschild = true;
            else
                nd._data.haschild = false;
            return nd;
        }

        private static DataTable GetTableFrame()
        {
            DataTable dtTable = new DataTable();

            // Because id is the primary key, a second source row with the same id would make
            // Rows.Add throw.
            DataColumn key = dtTable.Columns.Add("id", typeof(int));
            dtTable.Columns.Add("name", typeof(string));
            dtTable.Columns.Add("parentid", typeof(int));
            dtTable.Columns.Add("haschild", typeof(bool));
            dtTable.PrimaryKey = new DataColumn[] { key };
            return dtTable;
        }


        //返回省份信息及其是否有下级
        private DataTable GetFirstLevelData()
        {
            DataTable dt = AreaData.GetAreas();
            DataTable dtTable = GetTableFrame();
            DataRow[] drs = dt.Select("parentid=1");
            foreach (DataRow dr in drs)
            { 
                DataRow drx = dtTable.NewRow();
                drx["id"]=dr["id"] ;
                drx["name"]=dr["name"];
                drx["parentid"] = dr["parentid"];

                if (dt.Select("parentid='" + dr["id"].ToString() + "'").Length > 0)
                    drx["haschild"] = true; 
                else 
                    drx["haschild"] = false;

                dtTable.Rows.Add(drx);
            }
            return dtTable;
        }
    }

    //淘宝类目也会有这个结构
    public class NodeData
    {
        public Data _data;
        public string _text = string.Empty;
    }
}
