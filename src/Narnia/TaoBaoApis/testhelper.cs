/*
 * Loads the current shop's trades that await shipment from the online-shop API and prepares them
 * for display, matching each order line to local products. GetListData puts the shop row from
 * GetEShopInfo into a mock session, fetches the trades, then passes each trade's details through
 * BuildPtypeRelation. That method keys every line by num_iid, or num_iid plus skustr, and looks
 * the key up in the map GetLocalRelation builds from ptype_relation. A match either rewrites the
 * line to one local product (BuildOneToOneRelation) or replaces it with one line per suite
 * component (BuildMultToOneRelation). Every query is scoped by the profile id from AppUtils.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using System.Web;
using Top.Api.Request;
using Top.Api.Response;
using Top.Api.Domain;
using System.Data.Common;
using System.Web.Security;

namespace Narnia.TaoBaoApis
{
    public class testhelper
    {
        /// <summary>
        /// 计算关系
        /// </summary>
        private HashObjectList BuildPtypeRelation(System.Collections.IList data)
        {
            HashObjectList tempdata = new HashObjectList();

            // The relation map is loaded once per call, so all lines of this trade are matched
            // against the same snapshot of ptype_relation.
            HashObject local = GetLocalRelation();

            HashObjectList result = new HashObjectList();
            // result is filled before matching because the suite branch removes and inserts rows
            // in result while the loop below still walks the unchanged data list; the other
            // branches change item itself.
            foreach (Dictionary<string, object> tempitem in data)
            {
                result.Add((HashObject)tempitem);
            }

            string key = "";

            foreach (HashObject item in data)
            {
             
                // For example, num_iid 123 with skustr 20509_28315 gives the key 123_20509_28315,
                // while an empty skustr gives just 123, matching the keys GetLocalRelation builds.
                if(item.GetValue<string>("skustr") != "")
                   key = item.GetValue<string>("num_iid") + "_" + item.GetValue<string>("skustr");
                else
                   key = item.GetValue<string>("num_iid");

                // Lines whose key has no relation are left as they are.
                if (local.ContainsKey(key))
                {
                    HashObject localItem = (HashObject)local[key];
                    // ptypeid is tested before suiteid, so a relation with both set is handled as
                    // one-to-one; both ids are compared as text against "0".
                    if(localItem["ptypeid"].ToString() != "0")
                    {
                        BuildOneToOneRelation(key, localItem.GetValue<ulong>("ptypeid"), localItem.GetValue<int>("ucode"), item);
                    }
                    else if(localItem["suiteid"].ToString() != "0")
                    {
                        BuildMultToOneRelation(key, localItem.GetValue<ulong>("suiteid"), item, result);
                    }
                    else
                    {
                        // A relation with neither id keeps the shop's name under eshoppfullname
                        // and blanks ptypeid and ptypeunit, marking the line as unmapped.
                        item.Add("eshoppfullname", item["pfullname"]);
                        item["ptypeid"] = "";
                        item["ptypeunit"] = "";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With ucode 1 the name and base unit come straight from ptype; any other ucode takes the
        /// unit name from the unitprice row for that product and ucode, renamed unit1 so both
        /// queries return the same columns.
        /// </summary>
        private void BuildOneToOneRelation(string key, ulong ptypeid, int ucode, HashObject item)
        {
            string tempkey = "";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", ptypeid);
                dbHelper.AddParameter("@ucode", ucode);

                IHashObject value = null;

                if (ucode == 1)
                    value = dbHelper.SelectFirstRow("select fullname,id,unit1 from ptype  where profileid=@profileid and id=@id");
                else
                    value = dbHelper.SelectFirstRow(@"select fullname,id,uname as unit1  from unitprice left join   ptype on unitprice.ptypeid=ptype.id 
                                                                            where unitprice.profileid=@profileid and unitprice.ptypeid=@id and unitprice.ucode=@ucode and ptype.profileid=@profileid");

                // The shop's product name is kept under eshoppfullname before pfullname is
                // overwritten. value is read without a null check, so the ptype row, and for other
                // units the unitprice row, must exist.
                item.Add("eshoppfullname", item["pfullname"]);
                item["pfullname"] = value["fullname"];
                item["ptypeid"] = value["id"];
                item["ptypeunit"] = value["unit1"];

            }
        }
        private void BuildMultToOneRelation(string key, ulong suiteid, HashObject item, HashObjectList tempdata)
        {
            string tempkey = "";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", suiteid);
                IHashObjectList s = null;

                // Lists the suite's components from ptype_suitedetail, joined to a union of each
                // component's base unit (ucode 1 from ptype) and its other units (from unitprice)
                // on both ptypeid and ucode, so each component gets the name and unit it is packed
                // in.
                s = dbHelper.Select(@"select fullname,p.id,unit1,qty,price from 
                                                                  (select * from ptype_suitedetail  where profileid=@profileid and suiteid=@id)
                                                                  s left join (select fullname,id,unit1,1 as ucode from ptype  where profileid=@profileid and id in (select ptypeid from ptype_suitedetail  where profileid=@profileid and suiteid=@id)
                                                                                    union
                                                                                    select fullname,id,uname as unit1,ucode  from unitprice left join   ptype on unitprice.ptypeid=ptype.id 
                                                                                        where unitprice.profileid=@profileid and unitprice.ptypeid in (select ptypeid from ptype_suitedetail  where profileid=@profileid and suiteid=@id) and ptype.profileid=@profileid)
                                                                  p on s.ptypeid=p.id and s.ucode=p.ucode ");

                // Walking backwards lets a matched row be removed and its components inserted at
                // the same index without shifting the rows still to be visited, and the inserted
                // clones are never re-examined. Every row with this key is replaced, each split
                // from item's total and qty.
                for (int i = tempdata.Count - 1; i >= 0; i--)
                {
                    if (tempdata[i].GetValue<string>("skustr") != "")
                        tempkey = tempdata[i].GetValue<string>("num_iid") + "_" + tempdata[i].GetValue<string>("skustr");
                    else
                        tempkey = tempdata[i].GetValue<string>("num_iid");

                    if (key == tempkey)
                    {
                        tempdata.RemoveAt(i);

                        // Worked example: total 100, component A qty 1 price 30, component B qty 2
                        // price 10, so totals is 50. A gets 30/50*100 = 60 and B, as the last,
                        // gets 100 - 60 = 40. If every component has zero qty times price, totals
                        // is zero and the decimal division throws.
                        decimal total = item.GetValue<decimal>("total");
                        decimal totals = 0m;

                        foreach (HashObject rows in s)
                        {
                            totals += rows.GetValue<decimal>("qty") * rows.GetValue<decimal>("price");
                        }

                        decimal last = 0m;

                        // If the suite has no components, the line is removed and nothing takes
                        // its place.
                        for (int j = 0; j < s.Count; j++)
                        {
                            HashObject tempitem = (HashObject)item.Clone();
                            tempitem["eshoppfullname"] = item["pfullname"];
                            tempitem["pfullname"] = s[j]["fullname"];
                            tempitem["ptypeid"] = s[j]["id"];
                            tempitem["ptypeunit"] = s[j]["unit1"];
                            tempitem["assqty"] = s[j]["qty"];

                            // The last component takes the remainder, total minus the rounded
                            // amounts before it, so the split lines always add up to the original
                            // total exactly.
                            if (j == s.Count - 1)
                            {
                                // assprice is the component's share of the line total divided by
                                // the line's qty, rounded to 4 places; with qty 2 in the example
                                // above, A gets 30 and B gets 20.
                                tempitem["assprice"] = AppUtils.Round(s[j].GetValue<decimal>("qty") * s[j].GetValue<decimal>("price") / totals * total / item.GetValue<decimal>("qty"), 4);
                                tempitem["total"] = total - last;
                            }
                            else
                            {
                                tempitem["assprice"] = AppUtils.Round(s[j].GetValue<decimal>("qty") * s[j].GetValue<decimal>("price") / totals * total / item.GetValue<decimal>("qty"), 4);
                                tempitem["total"] = AppUtils.Round(s[j].GetValue<decimal>("qty") * s[j].GetValue<decimal>("price") / totals * total, 2);
                                last += tempitem.GetValue<decimal>("total");
                            }

                            // Inserting at i + j keeps the components in the suite's order at the
                            // position the original row held.
                            tempdata.Insert(i + j, tempitem);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///  取到本地的关系
        /// </summary>
        private HashObject GetLocalRelation()
        {
            // Returns a map from match key to a copy of each ptype_relation row of the current
            // profile.
            HashObject temp = new HashObject();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList result = dbHelper.Select("select * from ptype_relation where profileid=@profileid");
                string key = string.Empty;

                string pids, vids;
                string[] pid, vid;
                string temppids = "";

                // Builds the key as taobao_iid_ followed by the pid_vid pairs joined by '_', the
                // form of the order lines' skustr. vids must have at least as many entries as pids,
                // or the indexing throws.
                foreach (HashObject rows in result)
                {
                    pids = rows.GetValue<string>("taobao_pids");
                    vids = rows.GetValue<string>("taobao_vids");
                    // A relation without properties is keyed by taobao_iid alone, matching order
                    // lines whose skustr is empty.
                    if (pids != "")
                    {
                        pid = pids.Split(',');
                        vid = vids.Split(',');
                        temppids = "";
                        for (int i = 0; i < pid.Length; i++)
                        {
                            temppids = temppids + (temppids == "" ? "" : "_") + pid[i] + "_" + vid[i];
                        }
                        key = rows.GetValue<string>("taobao_iid") + "_" + temppids;
                        temp.Add(key, rows.Clone());
                    }
                    else
                    {
                        temp.Add(rows.GetValue<string>("taobao_iid"), rows.Clone());
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// Fetches the undeleted shop row whose shopAccount is the API's visitor nick, with the
        /// names of its linked btype and stock. Parameters go onto the caller's dbHelper, which the
        /// caller owns and disposes.
        /// </summary>
        private IHashObject GetEShopInfo(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@shopAccount", AppUtils.CurrentEShopApi.VisitorNick);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject eshopInfo = dbHelper.SelectFirstRow(@"select es.*,b.fullname as shopbfullname,k.fullname as shopkfullname 
                  from eshop es
                  left join btype b on es.shopbtypeid=b.id
                  left join stock k on es.shopktypeid=k.id
                  where es.shopAccount=@shopAccount and es.profileid=@profileid and es.deleted=0");
            // Raises an error with a message when no shop row matches, so callers always get a row
            // back.
            AppUtils.CheckError(eshopInfo == null, "找不到网店相关数据");

			return eshopInfo;
        }

        public IHashObjectList GetListData()
        {
            // A mock session is installed, and the shop row is stored in it under
            // currentEshopInfo; it is read back below for the shop name.
            AppUtils.CurrentSession = new MockSessionGateway();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper(8))
            {
                AppUtils.CurrentSession["currentEshopInfo"] = GetEShopInfo(dbHelper);
            }

            IEshopApi currentEshopApi = AppUtils.CurrentEShopApi;

            IHashObjectList temp = new HashObjectList();

            try
            {
                // Fetches all trade types within a fixed date range that have the status
                // WAIT_SELLER_SEND_GOODS.
                temp = currentEshopApi.GetTradeList("2010-6-30", "2010-7-20", "", "", "WAIT_SELLER_SEND_GOODS", TradeType.All);
            }
            catch (Exception ex)
            {
                // Only an "Invalid session" message is turned into an error asking for renewed
                // authorisation; any other failure is caught and the empty list stays, so no
                // trades are returned.
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
            }

            HashObjectList data = new HashObjectList();

            HashObject row = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];

            // Each trade is tagged with the shop's fullname and a clone of it is kept in data.
            foreach (IHashObject one in temp)
            {
                HashObject one2 = (HashObject)one;
                one2["eshopname"] = row["fullname"];
                data.Add(one2.Clone());
            }
            string key = string.Empty;

            using (DbHelper dbHelper = AppUtils.CreateDbHelper(8))
            {
                foreach (IHashObject one in data)
                {
                    row = (HashObject)one;
                    // details is replaced by the matched list, which may hold more lines than
                    // before when suites are split.
                    row["details"] = BuildPtypeRelation((System.Collections.IList)row["details"]);

                    foreach (Dictionary<string, object> rows in (System.Collections.IList)row["details"])
                    {
                        // Dictionary.Add throws if the key is already there, so detail lines must
                        // not already carry realqty or stockqty.
                        rows.Add("realqty", "");
                        rows.Add("stockqty", "");
                        // sellerflag must parse as an integer or Int32.Parse throws; flag 0 gives
                        // no image and, for example, 3 gives Images/flag3.gif.
                        int flag = Int32.Parse(rows["sellerflag"].ToString());
                        if (flag == 0)
                            rows["sellerflagimage"] = "";
                        else
                            rows["sellerflagimage"] = "Images/flag" + flag + ".gif";

                        rows["icon"] = "Images/ptypepic.jpg";
                    }
                    // Every trade starts unselected.
                    row["checked"] = false;

                    // The cast and ToLower need freighttype to be a non-null string; known codes
                    // become display labels and unknown ones are left unchanged.
                    switch (((string)row["freighttype"]).ToLower())
                    {
                        case "free":
                            row["freighttype"] = "卖家承担运费";
                            break;
                        case "post":
                            row["freighttype"] = "平邮";
                            break;
                        case "express":
                            row["freighttype"] = "快递";
                            break;
                        case "ems":
                            row["freighttype"] = "EMS";
                            break;
                        case "virtual":
                            row["freighttype"] = "虚拟物品";
                            break;
                        default:
                            break;
                    }

                    // A normal trade shows an empty type, cod gets a cash-on-delivery label and
                    // other values stay as they are.
                    switch (((string)row["tradetype"]).ToLower())
                    {
                        case "normal":
                            row["tradetype"] = "";
                            break;
                        case "cod":
                            row["tradetype"] = "货到付款";
                            break;
                        default:
                            break;
                    }
                }
            }

            return data;
        }
    }
}
