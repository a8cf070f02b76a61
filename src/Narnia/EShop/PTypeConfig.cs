/*
 * Serves a page that checks the user's permission, loads the category table through
 * PTypeConfigHelper, adds any posted categories the table lacks, and publishes the table, a tab
 * index and a show flag into Context. Its three web methods each build a fresh PTypeConfigHelper
 * over the page's DbHelper and delegate to it, so data access and saving stay in that helper.
 */
using System;
using System.Linq;
using System.Web;

using System.Data.SqlClient;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data;
using System.Data;

namespace Narnia.EShop
{
    [NeedLogin]
    public class PTypeConfig : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            //检查用户权限
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeConfig, LimitAction.ViewOrExecute);

            // The table returned by LoadTaobaoClass is the one the loop below extends before it is
            // stored as CatList.
            PTypeConfigHelper ptypeConfigHelper = new PTypeConfigHelper(DbHelper);

            //获取类目列表
            DataTable classList = ptypeConfigHelper.LoadTaobaoClass();

            //把页面传过来的数据添加到class表里面，使前台的下拉列表能够显示类目名称
            if (pageParams != null && pageParams.Keys.Contains("data"))
            {
                // Expects pageParams["data"] to be an object array of HashObject entries carrying
                // cid and cname; any other shape throws an InvalidCastException here.
                object[] classSearchList = (object[])pageParams["data"];
                bool containId = false;
                foreach (HashObject record in classSearchList)
                {
                    //判断是id是否已存在
                    containId = false;
                    // Linear scan comparing each row's id with the record's cid as strings, so a
                    // stored id of 123 matches a posted cid of "123" whatever their original
                    // types.
                    foreach (DataRow row in classList.Rows)
                    {
                        if (row["id"].ToString().Equals(record["cid"].ToString()))
                        {
                            containId = true;
                            break;
                        }
                    }
                    //如果不存在
                    if (!containId)
                    {
                        // Posted categories with an empty name are skipped, so they never appear
                        // as options in the drop-down.
                        if (string.IsNullOrEmpty(record["cname"].ToString()))
                            continue;

                        // Added rows use the cid as both id and taobao_cid, start with all three
                        // prop flags at 0 and is_used and checked false, and carry the current
                        // profile id; they live only in this DataTable.
                        DataRow row = classList.NewRow();
                        row["taobao_cid"] = record["cid"].ToString();
                        row["id"] = record["cid"].ToString();
                        row["taobao_cname"] = record["cname"];
                        row["prop1_enabled"] = 0;
                        row["prop2_enabled"] = 0;
                        row["prop3_enabled"] = 0;
                        row["profileid"] = AppUtils.GetProfileId();
                        row["is_used"] = false;
                        row["checked"] = false;
                        classList.Rows.Add(row);
                    }
                }
            }

            Context["CatList"] = classList;

            //tab页index，如果有，说明是从忽略属性跳转过来，选定ptypetab页
            if (pageParams != null && pageParams.Keys.Contains("selectedIndex"))
                Context["selectedIndex"] = int.Parse(pageParams["selectedIndex"].ToString());
            else
                Context["selectedIndex"] = 0;

            //显示
            string runParams = (string)Context.RunParams;
            // IndexOf matches anywhere in RunParams, so any value containing "nav" sets show to
            // false, while a null RunParams leaves it true.
            if (runParams != null && runParams.IndexOf("nav") >= 0)
                Context["show"] = false;
            else
                Context["show"] = true;
        }

        [WebMethod]
        public GetTaobaoClassPropsResult GetTaobaoClassProps(string[] cids)
        {
            PTypeConfigHelper ptypeConfigHelper = new PTypeConfigHelper(DbHelper);
            return ptypeConfigHelper.GetTaobaoClassProps(cids);
        }

        [WebMethod]
        public void SaveConfig(HashObjectList taobao_cdataList, HashObjectList propDataList)
        {
            PTypeConfigHelper ptypeConfigHelper = new PTypeConfigHelper(DbHelper);
            ptypeConfigHelper.SaveConfig(taobao_cdataList, propDataList);
        }

        [WebMethod]
        public string AllowUse(string[] cids)
        {
            PTypeConfigHelper ptypeConfigHelper = new PTypeConfigHelper(DbHelper);
            return ptypeConfigHelper.AllowUse(cids);
        }
    }

    /// <summary>
    /// Result carrier returned by PTypeConfigHelper.GetTaobaoClassProps and passed straight through
    /// by the page's web method.
    /// </summary>
    public class GetTaobaoClassPropsResult
    {
        public bool AllowModify;
        public IHashObjectList Props;
    }
}
