/*
 * Builds the grid for entering quantities by goods property. For the goods id in the page
 * parameters, it reads the values of properties 1, 2 and 3 and lays them out as row and column
 * headers. PTypePropsInput passes the page parameters to PTypePropsInputHelper.Query and copies
 * its result into Context. The helper pushes each property that has values onto a stack in
 * property order, so popping yields the highest-numbered property first; that one becomes the top
 * (column) property and the next one the left (row) property. The parameter dictionary itself is
 * returned as Data, with datalist, top_propid and left_propid added.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using Carpa.Data;
using Carpa.Data.Table;
using Carpa.Data.Schema;
using Carpa.Data.Command;
using Carpa.Web.Script;
using RalvaRix.WMI;
using System.Collections.Generic;

namespace Narnia.Bill
{
    [NeedLogin]
    public class PTypePropsInput : DbPage
    {

        public override void Initialize()
        {
            base.Initialize();

            PTypePropsInputHelper helper = new PTypePropsInputHelper(base.DbHelper);
            PTypePropsQueryResult result = helper.Query(pageParams);

            Context["data"] = result.Data;
            Context["columnExpand"] = result.ExpandInfo;
            Context["cornerTitle"] = result.CornerTitle;

        }



    }

    public class PTypePropsQueryResult
    {
        public IDictionary<string, object> Data;
        public ColumnExpandInfo ExpandInfo;
        public string CornerTitle;
    }

    public class PTypePropsInputHelper
    {
        private DbHelper dbHelper;

        public PTypePropsInputHelper(DbHelper dbHelper) { this.dbHelper = dbHelper; }

        /// <summary>
        /// data is changed in place. datalist gets one row per left property value, holding
        /// leftname and leftvalue, and ExpandInfo describes the columns under the name topname.
        /// </summary>
        public PTypePropsQueryResult Query(IDictionary<string, object> data)
        {
            ulong ptypeid = AppUtils.FetchValue<ulong>(data, "id");

            Stack<KeyValuePair<ulong, IHashObjectList>> valuesList = PreparePropValuesList(ptypeid);

            IHashObjectList list = new HashObjectList();
            ColumnExpandInfo expandInfo = new ColumnExpandInfo();
            expandInfo.Name = "topname";

            data["datalist"] = list;
            PTypePropsQueryResult result = new PTypePropsQueryResult();
            result.Data = data;
            result.ExpandInfo = expandInfo;

            // With a single property, that property becomes the row property, top_propid is 0, and
            // there is one column, assqty, captioned 数量.
            if(valuesList.Count ==1)
            {
                data["top_propid"] = 0;
                expandInfo.DataFields.Add("assqty");
                expandInfo.Captions.Add("数量");
                KeyValuePair<ulong, IHashObjectList> item = valuesList.Pop();
                data["left_propid"] = item.Key;
                result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(item.Key);
                foreach (IHashObject row in item.Value)
                {
                    IHashObject leftValueRow = new HashObject();
                    leftValueRow["leftname"] = row["name"];
                    leftValueRow["leftvalue"] = row["id"];
                    list.Add(leftValueRow);
                }

                return result;
            }

            // Three properties are rejected with an exception. With none, the result comes back
            // with an empty datalist, no CornerTitle and neither property id set.
            if (valuesList.Count == 3) throw new Exception("暂时不支持3个商品属性！");

            if (valuesList.Count == 2)
            {
                Handle2Prop(data, valuesList, list, expandInfo,result);
                return result;
            }

            return result;
        }

        /// <summary>
        /// Example: when properties 1 and 3 have values, 3 is popped first and its values become
        /// the columns, each using the value id as field and its name as caption. Property 1
        /// becomes the rows, and CornerTitle reads as the title of 1, a backslash, then the title
        /// of 3.
        /// </summary>
        private static void Handle2Prop(IDictionary<string, object> data, Stack<KeyValuePair<ulong, IHashObjectList>> valuesList, IHashObjectList list
            , ColumnExpandInfo expandInfo, PTypePropsQueryResult result)
        {
            KeyValuePair<ulong, IHashObjectList> topPropertyItem = valuesList.Pop();
            data["top_propid"] = topPropertyItem.Key;
            result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(topPropertyItem.Key);
            foreach (IHashObject row in topPropertyItem.Value)
            {
                expandInfo.DataFields.Add(row["id"].ToString());
                expandInfo.Captions.Add((string)row["name"]);
            }

            KeyValuePair<ulong, IHashObjectList> leftPropertyItem = valuesList.Pop();
            data["left_propid"] = leftPropertyItem.Key;
            result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(leftPropertyItem.Key) + @"\" + result.CornerTitle;
            foreach (IHashObject row in leftPropertyItem.Value)
            {
                IHashObject leftValueRow = new HashObject();
                leftValueRow["leftname"] = row["name"];
                leftValueRow["leftvalue"] = row["id"];
                list.Add(leftValueRow);
            }
        }

        /// <summary>
        /// Pushing in order 1, 2, 3 is what makes the later-numbered property pop first and become
        /// the top property.
        /// </summary>
        private Stack<KeyValuePair<ulong, IHashObjectList>> PreparePropValuesList(ulong ptypeid)
        {
            Stack<KeyValuePair<ulong, IHashObjectList>> valuesList = new Stack<KeyValuePair<ulong, IHashObjectList>>();
            PreparePropValues(valuesList, ptypeid, 1);
            PreparePropValues(valuesList, ptypeid, 2);
            PreparePropValues(valuesList, ptypeid, 3);
            return valuesList;
        }

        private void PreparePropValues(Stack<KeyValuePair<ulong, IHashObjectList>> valuesList, ulong ptypeid, ulong propid)
        {
            IHashObjectList list = ReadPTypePropValues(ptypeid, propid);
            // Properties with no values are not pushed, so the stack size counts only properties
            // that have values for this goods.
            if (list.Count > 0) valuesList.Push(new KeyValuePair<ulong, IHashObjectList>(propid, list));
        }

        private IHashObjectList ReadPTypePropValues(ulong ptypeid, ulong propid)
        {

            // Parameters are added to the shared dbHelper just before the Select that uses them.
            dbHelper.AddParameter("ptypeid", ptypeid);
            dbHelper.AddParameter("propid", propid);
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            // Limited to the current profile; the left join keeps a stored value even when it has
            // no matching name row, leaving name null.
            return dbHelper.Select(@"select r.value as id, v.name from ptype_ptypepropvalues r 
                left join ptype_propvalue v on r.value=v.id 
                where r.ptypeid=@ptypeid and r.propid=@propid and r.profileid=@profileid");

        }
    }
}
