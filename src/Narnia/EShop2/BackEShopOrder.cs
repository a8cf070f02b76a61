/*
 * Login-required page that loads an order bill for return entry and saves the entered return
 * inside one database transaction. Initialize fills Context with the enabled flags and titles of
 * product properties 1–3, the list from GetBackEType and the bill from GetBill, with backtype
 * starting at 0 and backreason at 1. Save first runs the earlier-refund check and then NewSaveAll,
 * and commits only when every returned row reports "ok".
 */
using Carpa.Web.Script;
using System;
using System.Data;
using Carpa.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Data;

namespace Narnia.EShop2
{
	[NeedLogin]
	public class BackEShopOrder : DbPage
	{
		public override void  Initialize()
		{
			base.Initialize();
            InitiPage();
		}

        public void InitiPage()
        {
            Common.PTypePropInfos prop = AppUtils.PTypePropInfos;
            Context["prop1Enabled"] = prop.GetPropEnabled(1);
            Context["prop2Enabled"] = prop.GetPropEnabled(2);
            Context["prop3Enabled"] = prop.GetPropEnabled(3);
            Context["prop1Title"] = prop.GetPropTitle(1);
            Context["prop2Title"] = prop.GetPropTitle(2);
            Context["prop3Title"] = prop.GetPropTitle(3);

            BackEShopOrderHelper helper = new BackEShopOrderHelper(DbHelper);
            // The query must carry vchcode as a non-negative integer string; if it is missing or
            // malformed, this line throws before any data is loaded.
            ulong vchcode = Convert.ToUInt64(Request["vchcode"].ToString());
            Context["userlist"] = helper.GetBackEType(vchcode);
            IHashObject hash = helper.GetBill(vchcode);

            hash["details"] = hash.GetValue<HashObjectList>("details");
            hash["backtype"] = 0;
            hash["backreason"] = 1;
            Context["mustInputEType"] = AppUtils.GetUserConfig(UserConfigTypes.MustInputEType);
            Context["data"] = hash;
        }

        [WebMethod]
		public IHashObjectList Save(IHashObject data)
		{
			DbHelper.BeginTransaction();
			try
			{
                //检查订单是之前是否已经退款
                OrderTransact trans = new OrderTransact();
                trans.CheckCancelBack(data.GetValue<UInt64>("vchcode"));

                BackEShopOrderHelper helper = new BackEShopOrderHelper(DbHelper);
                IHashObjectList list = helper.NewSaveAll(data);
				foreach (IHashObject item in list)
				{
					// The first row whose type is not "ok" rolls back every write made by
					// NewSaveAll, and the whole list is returned so the caller can show each row's
					// result.
					if (item["type"].ToString() != "ok")
					{
						DbHelper.RollbackTransaction();
						return list;
					}
				}
				DbHelper.CommitTransaction();
				return list;
			}
			catch
			{
				// Any exception, including one raised by CheckCancelBack, undoes the transaction
				// before it is rethrown to the caller.
				DbHelper.RollbackTransaction();
				throw;
			}
		}
	}
}
