/*
 * Builds the list of values offered for one product property by merging values stored for the
 * product itself with shared values (rows with ptypeid 0), and drops a shared value when a product
 * value has the same pid:vid key. Initialize reads the ids from the request, clears the category
 * filter for shared properties, and puts the title and merged list in the page context. Both
 * queries run on the page's DbHelper and tag each row with a "findkey" that drives the merge.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;


namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class DefinePTypeProps : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            ulong propId = DbHelper.ParseCuid(Request["PropId"]);
            // long.Parse throws if Cid is missing or is not a number.
            long cid = long.Parse(Request["Cid"]);
            ulong ptypeId = DbHelper.ParseCuid(Request["PTypeId"]);


            bool isShare = AppUtils.PTypePropInfos.GetPropShared(propId);
            if (isShare == true) {
                // With cid 0 the shared-value query adds no category condition, so a shared
                // property lists its values from every category.
                cid = 0;
            }


            Context["propTitle"] = AppUtils.PTypePropInfos.GetPropTitle(propId);


            DefinePTypePropsHelper helper = new DefinePTypePropsHelper(DbHelper);
            Context["list"] = helper.QueryPropValueList(ptypeId, propId, cid);
        }


    }


    public class DefinePTypePropsHelper
    {
        DbHelper DbHelper;
        public DefinePTypePropsHelper(DbHelper dbHelper)
        {
            DbHelper = dbHelper;
        }
        public IHashObjectList QueryPropValueList(ulong ptypeId, ulong propId, long cid)
        {
            IHashObjectList defaultList = QuerySharePropValues(propId, cid);
            IHashObjectList extendList = QueryPrivatePropValues(ptypeId, propId, cid);
            HashObjectList list = new HashObjectList();


            // Product rows go in first so they win over a shared row with the same key. Shared
            // rows whose key is already present are skipped, and so is a repeated shared key. For
            // example, product "5:10" with shared "5:10" and "5:11" gives the product's "5:10"
            // plus the shared "5:11".
            list.AddRange(extendList);
            foreach (IHashObject o in defaultList) {
                string findkey = o.GetValue<string>("findkey");
                IHashObject obj = list.Find("findkey", findkey);
                if (obj != null)
                {
                    continue;
                }
                list.Add(o);
            }
            list.Sort("taobao_vid", true);
            return list;
        }

        private IHashObjectList QuerySharePropValues(ulong propId, long cid)
        {


            string sql = @"select v.*,v.name as oldname from ptype_propvalue v 
                           join ptype_taobaovalue p on v.taobao_pid=p.taobao_pid and v.taobao_vid=p.taobao_vid
                           where v.propid=@propid and v.profileid=@profileid and p.profileid=@profileid{0} and v.ptypeid=0";

            // Only a positive cid adds the category condition; 0 or a negative value fills the {0}
            // placeholder with an empty string.
            if (cid > 0)
            {
                sql = string.Format(sql, " and p.taobao_cid=@cid ");
            }
            else
            {
                sql = string.Format(sql, "");
            }

            DbHelper.AddParameter("@propid", propId);
            DbHelper.AddParameter("@cid", cid);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = DbHelper.Select(sql);


            BuildFindKey(list);
            return list;
        }

        private IHashObjectList QueryPrivatePropValues(ulong ptypeId, ulong propId, long cid)
        {
            // A product id of 0 would match the shared rows (ptypeid=0) a second time, so no query
            // runs and an empty list is returned.
            if (ptypeId == 0) return new HashObjectList();


            string sql = @"select v.*,v.name as oldname from ptype_propvalue v
                           where propid=@propid and profileid=@profileid and ptypeid=@ptypeid";

            DbHelper.AddParameter("@propid", propId);
            DbHelper.AddParameter("@cid", cid);
            DbHelper.AddParameter("@ptypeid", ptypeId);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = DbHelper.Select(sql);


            BuildFindKey(list);
            return list;
        }

        private void BuildFindKey(IHashObjectList list)
        {
            foreach (IHashObject o in list)
            {
                // Rows are changed in place; for example, 12 and 345 in the two id columns give
                // "12:345".
                o["findkey"] = string.Format("{0}:{1}", o["taobao_pid"], o["taobao_vid"]);
            }
        }


    }
}
