/*
 * Builds the grid layout for entering quantities by a product's property values. For one product
 * id it reads the values of property ids 1, 2 and 3 and keeps those with at least one value; since
 * they are pushed onto a stack in that order, popping returns the highest id first. With one
 * property, its values become the rows and a single quantity column is added. With two, the higher
 * id supplies the columns and the lower one the rows; three throws, and none leaves the data list
 * empty. The caller's dictionary is changed in place and returned as result.Data.
 */
using Carpa.Web.Script;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Narnia.Selector
{
    /// <summary>
    /// 给(传到)商品多属性录入框的数据的处理类
    /// </summary>
    public class PTypePropsInputHelper
    {
        /// <summary>
        /// Shared by every read. Each select adds its parameters just before it runs.
        /// </summary>
        private DbHelper dbHelper;

        public PTypePropsInputHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public PTypePropsInputResult Query(IDictionary<string, object> data)
        {
            ulong ptypeid = AppUtils.FetchValue<ulong>(data, "id");

            Stack<KeyValuePair<ulong, IHashObjectList>> valuesList = PreparePropValuesList(ptypeid);

            IHashObjectList dataList = new HashObjectList();
            ColumnExpandInfo expandInfo = new ColumnExpandInfo();
            expandInfo.Name = "topname";

            data["datalist"] = dataList;

            PTypePropsInputResult result = new PTypePropsInputResult();
            result.Data = data;
            result.ExpandInfo = expandInfo;

            // Counts the property ids 1 to 3 that had values. A count of 0 falls through with no
            // top_propid, no left_propid and no corner title.
            if (valuesList.Count == 1)
            {
                // top_propid 0 marks that no property supplies the columns.
                data["top_propid"] = 0;
                //列头扩展，添加数量列
                expandInfo.DataFields.Add("assqty");
                expandInfo.Captions.Add("数量");

                //只有1个商品属性
                KeyValuePair<ulong, IHashObjectList> item = valuesList.Pop();
                data["left_propid"] = item.Key;
                result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(item.Key);


                foreach (IHashObject record in item.Value)
                {
                    IHashObject listRecord = new HashObject();
                    listRecord["leftname"] = record["name"];
                    listRecord["leftvalue"] = record["id"];
                    dataList.Add(listRecord);
                }
            }
            else if (valuesList.Count == 3)
            {
                throw new Exception("暂时不支持3个商品属性！");
            }
            else if (valuesList.Count == 2)
            {
                Handle2Prop(data, valuesList, dataList, expandInfo, result);
            }

            return result;
        }

        /// <summary>
        /// The first pop is the higher property id and becomes the columns, one data field per
        /// value id. The second pop becomes the rows. The corner title reads left then top, joined
        /// by one backslash: left title A and top title B give A\B.
        /// </summary>
        private static void Handle2Prop(IDictionary<string, object> data,
           Stack<KeyValuePair<ulong, IHashObjectList>> valuesList, IHashObjectList list,
           ColumnExpandInfo expandInfo, PTypePropsInputResult result)
        {
            //有2个商品属性

            KeyValuePair<ulong, IHashObjectList> item = valuesList.Pop();
            data["top_propid"] = item.Key;
            result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(item.Key);

            foreach (IHashObject record in item.Value)
            {
                expandInfo.DataFields.Add(record["id"].ToString());
                expandInfo.Captions.Add((string)record["name"]);
            }

            item = valuesList.Pop();
            data["left_propid"] = item.Key;
            result.CornerTitle = AppUtils.PTypePropInfos.GetPropTitle(item.Key) + "\\" + result.CornerTitle;

            foreach (IHashObject record in item.Value)
            {
                IHashObject item2 = new HashObject();
                item2["leftname"] = record["name"];
                item2["leftvalue"] = record["id"];
                list.Add(item2);
            }
        }

        private Stack<KeyValuePair<ulong, IHashObjectList>> PreparePropValuesList(ulong ptypeid)
        {
            Stack<KeyValuePair<ulong, IHashObjectList>> ret = new Stack<KeyValuePair<ulong, IHashObjectList>>();

            PreparePropValues(ret, ptypeid, 1);
            PreparePropValues(ret, ptypeid, 2);
            PreparePropValues(ret, ptypeid, 3);

            return ret;
        }

        /// <summary>
        /// Pushes only non-empty value lists, so a property with no values for this product is not
        /// counted.
        /// </summary>
        private void PreparePropValues(Stack<KeyValuePair<ulong, IHashObjectList>> valuesList, ulong ptypeid, ulong propid)
        {
            IHashObjectList values = ReadPTypePropValues(ptypeid, propid);
            if (values.Count > 0)
                valuesList.Push(new KeyValuePair<ulong, IHashObjectList>(propid, values));
        }

        /// <summary>
        /// Names come through a left join, so a value id with no ptype_propvalue row yields a null
        /// name.
        /// </summary>
        private IHashObjectList ReadPTypePropValues(ulong ptypeid, ulong propid)
        {
            this.dbHelper.AddParameter("ptypeid", ptypeid);
            this.dbHelper.AddParameter("propid", propid);
            this.dbHelper.AddParameter("profileid", AppUtils.GetProfileId());

            string sql = @"select r.value as id, v.name from ptype_ptypepropvalues r 
                left join ptype_propvalue v on r.value=v.id 
                where r.ptypeid=@ptypeid and r.propid=@propid and r.profileid=@profileid";
            return this.dbHelper.Select(sql);
        }

    }
}
