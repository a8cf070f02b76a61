/*
 * Reads and updates product stock and product property-value data for a sale desktop, always
 * filtered by the current profile id. GetStockInfo writes stock and available quantities onto each
 * product row it is given, choosing either an aggregate query or a per-property query.
 * CheckPtypePropValue marks which enabled property values of an order's details are missing from
 * ptype_ptypepropvalues and builds a prompt for the user. AddPtypePropValue then inserts the
 * missing values in one transaction, relying on the _exist flags the check wrote. Every query goes
 * through the single DbHelper passed to the constructor, with its parameters added just before
 * each call.
 */
namespace Narnia.EShop
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using Carpa.Web.Script;
    using Narnia.Common;

    public class SaleDesktopHelper
    {
        /// <summary>
        /// Shared by every method and never disposed here; each query's parameters are added to it
        /// just before that query runs.
        /// </summary>
        DbHelper dbHelper;

        public SaleDesktopHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Changes each item in ptypeList in place and returns the same list; stockId is the stock
        /// (ktypeid) filter in every query.
        /// </summary>
        public IHashObjectList GetStockInfo(string stockId, HashObjectList ptypeList)
        {
            var sql = string.Empty;

            foreach (HashObject item in ptypeList)
            {
                #region shuxing
                // A missing or empty prop key counts as 0. Any other text must parse as an
                // unsigned integer, or ulong.Parse throws FormatException and the whole loop
                // stops.
                ulong prop1 = 0, prop2 = 0, prop3 = 0;
                if (item.ContainsKey("prop1"))
                    prop1 = item["prop1"].ToString() == "" ? 0 : ulong.Parse(item["prop1"].ToString());
                if (item.ContainsKey("prop2"))
                    prop2 = item["prop2"].ToString() == "" ? 0 : ulong.Parse(item["prop2"].ToString());
                if (item.ContainsKey("prop3"))
                    prop3 = item["prop3"].ToString() == "" ? 0 : ulong.Parse(item["prop3"].ToString());
                #endregion

                // When all three props are zero the product has no property breakdown, so stock
                // comes from the aggregate goodsstocks row. The subquery nets out unsent sales
                // (dlytype 1, sendStatus not 100). Example: a stock qty of 10 and sale qty summing
                // to −3 give b.qty 3, so realqty is 10 − 3 = 7.
                if (prop1 == 0 && prop2 == 0 && prop3 == 0)
                {
                    sql = @"select a.qty as stockqty,(a.qty - ifnull(b.qty,0)) as realqty
                    from goodsstocks a left join
                    (
                    select -sum(b.qty) qty,b.ptypeid from dlyndx n
                    left join dlysale b on n.Vchcode=b.Vchcode
                    where
                    n.dlytype=1 and n.sendStatus!=100 and b.ktypeid=@ktypeid and b.ptypeid = @ptypeid
                    and n.profileid=@profileid and b.profileid=n.profileid
                    group by b.ptypeid
                    ) b
                    on a.ptypeid = b.ptypeid
                    where
                    a.profileid=@profileid and a.KtypeId=@ktypeid and a.ptypeid = @ptypeid ";
                }
                else
                {
                    // With properties set, first check whether a goodsstocks_detail row exists for
                    // this exact prop1/prop2/prop3 combination, because the per-property stock
                    // query depends on that row.
                    sql = @"select 1 from goodsstocks_detail a where a.profileid=@profileid and a.KtypeId=@ktypeid and a.ptypeid = @ptypeid 
                        and a.prop1=@prop1 and a.prop2=@prop2 and a.prop3=@prop3";

                    dbHelper.AddParameter("@prop1", prop1);
                    dbHelper.AddParameter("@prop2", prop2);
                    dbHelper.AddParameter("@prop3", prop3);

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@ktypeid", stockId);
                    dbHelper.AddParameter("@ptypeid", item["ptypeid"]);

                    // No detail row: stockqty is 0 and realqty is the summed detail sale quantity
                    // of unsent orders for this combination. If there are no such sale rows, the
                    // grouped query returns no row and the item gets zeros below.
                    if (dbHelper.SelectFirstRow(sql) == null)
                    {
                        sql = @"select 0 stockqty,sum(c.qty) realqty from dlyndx n
                                left join dlysale b on n.Vchcode=b.Vchcode
                                left join dlysale_detail c on b.dlyorder = c.dlyorder 
                                left join ptype p on b.ptypeid=p.id
                                where
                                n.dlytype=1 and n.sendStatus!=100 and b.ktypeid=@ktypeid
                                and p.id = @ptypeid and c.prop1 = @prop1 and c.prop2 = @prop2 and c.prop3 = @prop3
                                and n.profileid=@profileid and b.profileid=n.profileid and p.profileid=n.profileid and c.profileid = n.profileid
                                group by b.ptypeid,c.prop1,c.prop2,c.prop3";
                    }
                    else
                    {
                        // A detail row exists: this is the same stock-minus-unsent-sales
                        // calculation as the aggregate case, joined on the three property values.
                        sql = @"select a.qty as stockqty,(a.qty - ifnull(b.qty,0)) as realqty
                            from goodsstocks_detail a left join
                            (
                            select -sum(c.qty) qty,c.prop1,c.prop2,c.prop3 from dlyndx n
                            left join dlysale b on n.Vchcode=b.Vchcode
                            left join dlysale_detail c on b.dlyorder = c.dlyorder 
                            left join ptype p on b.ptypeid=p.id
                            where
                            n.dlytype=1 and n.sendStatus!=100 and b.ktypeid=@ktypeid
                            and p.id = @ptypeid and c.prop1 = @prop1 and c.prop2 = @prop2 and c.prop3 = @prop3
                            and n.profileid=@profileid and b.profileid=n.profileid and p.profileid=n.profileid and c.profileid = n.profileid
                            group by b.ptypeid,c.prop1,c.prop2,c.prop3
                            ) b
                            on a.prop1 = b.prop1 and a.prop2 = b.prop2 and a.prop3 = b.prop3 
                            where
                            a.profileid=@profileid and a.KtypeId=@ktypeid and a.ptypeid = @ptypeid 
                            and a.prop1=@prop1 and a.prop2=@prop2 and a.prop3=@prop3";
                    }

                    // The property parameters are added again, together with the ones below,
                    // because the existence check above already ran a query with the first set.
                    dbHelper.AddParameter("@prop1", prop1);
                    dbHelper.AddParameter("@prop2", prop2);
                    dbHelper.AddParameter("@prop3", prop3);
                }


                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ktypeid", stockId);
                dbHelper.AddParameter("@ptypeid", item["ptypeid"]);

                // Only the first row is read; both branches filter down to one product and
                // property combination.
                var stockInfo = dbHelper.SelectFirstRow(sql);

                if (stockInfo == null)
                {
                    item["stockqty"] = 0;
                    item["realqty"] = 0;
                    item["stockqtyold"] = 0;
                    item["realqtyold"] = 0;
                }
                else
                {
                    // unitrate defaults to 1 and is written back onto the item. The *old fields
                    // keep the raw base-unit numbers, while stockqty and realqty are divided by
                    // the rate. For example, a stockqty of 24 with unitrate 12 gives stockqty 2
                    // and stockqtyold 24.
                    if (!item.ContainsKey("unitrate"))
                        item["unitrate"] = 1;
                    item["stockqty"] = decimal.Parse(stockInfo["stockqty"].ToString()) / decimal.Parse(item["unitrate"].ToString());
                    item["realqty"] = decimal.Parse(stockInfo["realqty"].ToString()) / decimal.Parse(item["unitrate"].ToString());
                    item["stockqtyold"] = stockInfo["stockqty"];
                    item["realqtyold"] = stockInfo["realqty"];
                }
            }

            return ptypeList;
        }

        /// <summary>
        /// Builds a new list and leaves ptypeList's rows as they are. A row without ptypeid goes to
        /// RelationHelper.ConvertToLocalData, and its result, possibly several rows, is appended. A
        /// row with ptypeid is appended as a clone.
        /// </summary>
        public IHashObjectList LoadStockPtypeInfo(HashObjectList ptypeList)
        {
            var newPtypeList = new HashObjectList();
            RelationHelper relationHelper;
            IHashObjectList ptypeList2;
            foreach (HashObject item in ptypeList)
            {
                // A fresh RelationHelper is made for each row, sharing this class's DbHelper.
                relationHelper = new RelationHelper(dbHelper);
                ptypeList2 = new HashObjectList();

                if (!item.ContainsKey("ptypeid"))
                    ptypeList2 = relationHelper.ConvertToLocalData(item);
                else
                    ptypeList2.Add(item.Clone());

                newPtypeList.AddRange(ptypeList2);
            }


            return newPtypeList;
        }

        /// <summary>
        /// Writes a prop{n}_exist flag on each detail and stores the prompt text in
        /// order["MsgAddProp"], which stays empty when nothing is missing; returns the same order.
        /// </summary>
        public IHashObject CheckPtypePropValue(IHashObject order)
        {
            var sql = string.Empty;
            var result = string.Empty;
            var ptypeName = string.Empty;
            var propInfos = AppUtils.PTypePropInfos;
            #region 准备需要进行获取的ptypeid
            // Distinct ptypeids in first-seen order, so that all details of one product end up on
            // one message line.
            var listPid = new ArrayList();
            var details = (IList)order["details"];
            foreach (Dictionary<string, object> item in details)
            {
                if (!listPid.Contains(item["ptypeid"]))
                {
                    listPid.Add(item["ptypeid"]);
                }
            }
            #endregion

            var resultMsg = string.Empty;
            for (int i = 0; i < listPid.Count; i++)
            {
                ptypeName = "";
                var fullName = string.Empty;

                // Every detail with this ptypeid is scanned; fullName ends up as the pfullname of
                // the last matching detail.
                foreach (IHashObject item in details)
                {
                    if (item["ptypeid"].ToString() == listPid[i].ToString())
                    {
                        fullName = item["pfullname"].ToString();

                        // Props 1 to 3; j is both the propid in the lookup and the index passed to
                        // GetPropTitle.
                        for (ulong j = 1; j < 4; j++)
                        {
                            var key = "prop" + j;
                            if (item.GetValue<bool>(key + "_enabled"))
                            {
                                sql = "select 1 from ptype_ptypepropvalues where ptypeid = @ptypeid and propid = @propid and value = @propvalue and profileid = @profileid";
                                dbHelper.AddParameter("@ptypeid", item["ptypeid"]);
                                dbHelper.AddParameter("@propid", j);
                                dbHelper.AddParameter("@propvalue", item[key]);
                                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                                var obj = dbHelper.ExecuteScalerSQL(sql);
                                // A null scalar means no stored row for this value. Missing values
                                // of the same property share one segment: if title Color already
                                // lists [Red], a missing Blue is inserted before the comma after
                                // that title, giving 没有Color[Red]、[Blue], where 没有 means lacks.
                                if (obj == null)
                                {
                                    item[key + "_exist"] = false;
                                    var title = propInfos.GetPropTitle(j);
                                    if (ptypeName.Contains(title))
                                    {
                                        var idx = ptypeName.IndexOf(",", ptypeName.IndexOf(title));
                                        ptypeName = ptypeName.Insert(idx, "、[" + item[key + "name"] + "]");
                                    }
                                    else
                                        ptypeName += "没有" + propInfos.GetPropTitle(j) + "[" + item[key + "name"] + "],";
                                }
                                else
                                    item[key + "_exist"] = true;
                            }
                            else
                            {
                                // A disabled property counts as existing, so AddPtypePropValue
                                // skips it.
                                item[key + "_exist"] = true;
                            }
                        }


                    }
                }

                // Prefixes the product's local 【fullName】, drops the trailing comma, and joins
                // products with CRLF.
                if (ptypeName != "")
                {
                    ptypeName = "本地【" + fullName + "】" + ptypeName;

                    if (ptypeName.LastIndexOf(",") >= 0)
                        ptypeName = ptypeName.Remove(ptypeName.LastIndexOf(","));

                    if (result != "")
                        result = result + "\r\n" + ptypeName;
                    else
                        result = ptypeName;
                }
            }

            // The closing question asks whether to add the listed values automatically.
            if (result != "")
                result += "\r\n\r\n是否自动给以上商品添加相应属性值？";

            order["MsgAddProp"] = result;

            return order;
        }

        /// <summary>
        /// Expects each detail to carry prop{n}_exist, as CheckPtypePropValue sets it, and
        /// prop{n}_enabled. A missing key makes the Dictionary indexer throw, which rolls back the
        /// transaction.
        /// </summary>
        public void AddPtypePropValue(IHashObject order)
        {
            dbHelper.BeginTransaction();

            try
            {
                string sql = string.Empty;
                sql = "insert into ptype_ptypepropvalues(id,ptypeid,propid,value,profileid) values (@id,@ptypeid,@propid,@value,@profileid)";

                var details = (IList)order["details"];
                var added = new HashSet<string>();
                foreach (Dictionary<string, object> item in details)
                {
                    for (ulong j = 1; j < 4; j++)
                    {
                        var key = "prop" + j;
                        var exist = bool.Parse(item[key + "_exist"].ToString());
                        if (exist)
                            continue;

                        bool tempVal = false;
                        bool istrue = bool.TryParse(item[key + "_enabled"].ToString(), out tempVal);
                        // Enabled means the text "1" or text that parses as true; anything else
                        // skips the property.
                        if (!((item[key + "_enabled"].ToString() == "1") || (tempVal && istrue)))
                            continue;

                        // The key ptypeid|propid|value stops duplicate inserts when several
                        // details in this order share a product and value.
                        if (!added.Add(item["ptypeid"] + "|" + j + "|" + item[key]))
                            continue;

                        // Each inserted row gets a new id from DbHelper.NewCuid.
                        dbHelper.AddParameter("@id", DbHelper.NewCuid());
                        dbHelper.AddParameter("@ptypeid", item["ptypeid"]);
                        dbHelper.AddParameter("@propid", j);
                        dbHelper.AddParameter("@value", item[key]);
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                        dbHelper.ExecuteNonQuerySQL(sql);
                    }
                }

                dbHelper.CommitTransaction();
            }
            catch
            {
                // Any failure undoes all inserts made by this call and rethrows to the caller.
                dbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Keeps the orders with checked true and a state equal to the buyer-has-paid text.
        /// </summary>
        IHashObjectList GetSelectedOrders(IHashObjectList orders)
        {
            var ret = new HashObjectList();
            foreach (HashObject o in orders)
            {
                var check = AppUtils.FetchValue<bool>(o, "checked");
                var state = (string)o["state"];
                if (check && state == "买家已付款")
                    ret.Add(o);
            }
            return ret;
        }

        /// <summary>
        /// Looks up a non-deleted product by full name first, then by usercode equal to outer_id.
        /// </summary>
        IHashObject GetPtypeInfo(DbHelper dbHelper, string name, string outer_id)
        {
            dbHelper.AddParameter("@name", name);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var ptype = dbHelper.SelectFirstRow("select * from ptype where fullname=@name and profileid=@profileid and deleted=0");
            // This error condition is true only when the name lookup found nothing and there is no
            // outer_id to fall back on.
            AppUtils.CheckError(
                ptype == null && string.IsNullOrEmpty(outer_id),
                string.Format("淘宝商品【{0}】未下载，请先下载后再操作", name));

            if (ptype == null && !string.IsNullOrEmpty(outer_id))
            {
                dbHelper.AddParameter("@usercode", outer_id);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                ptype = dbHelper.SelectFirstRow("select * from ptype where usercode=@usercode and profileid=@profileid and deleted=0");
                // The second lookup failed as well; the message says the Taobao product has not
                // been downloaded yet.
                AppUtils.CheckError(
                    ptype == null,
                    string.Format("淘宝商品【{0}】未下载，请先下载后再操作", name));
            }

            return ptype;
        }
    }
}
