/*
 * Copies a stored sale order into a new one by loading it, clearing its identity and completion
 * state, saving it again and returning the new vchcode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using Narnia.Bill;


namespace Narnia.Report
{
    public class CopySaleOrderHelper : Narnia.Bill.SaleOrderBillHelper
    {
        public CopySaleOrderHelper(DbHelper dbHelper)
            : base(dbHelper)
        {
        }
        public ulong DoCopySaleOrder(ulong vchcode)
        {
            IHashObject hashobj = Load(vchcode);
            // Orders flagged userover cannot be copied.
            if (hashobj.GetValue<bool>("userover")) throw new Exception("强制完成的订单不能复制！");
            // Without vchcode the save is handled as a new order, and the vchcode read back at the
            // end belongs to the copy.
            hashobj.Remove("vchcode");
            hashobj.Remove("number");
            hashobj["orderover"] = false;
            hashobj["userover"] = false;
            hashobj["isover"] = false;
            hashobj.Remove("comment");
            hashobj["summary"] = string.Empty;
            foreach (IDictionary<string, object> dicobj in hashobj["details"] as IList)
            {
                // Executed quantity is dropped, so the copy starts unexecuted.
                dicobj.Remove("toqty");
                dicobj.Remove("vchcode");
            }
            if (hashobj["efullname"] == DBNull.Value) hashobj["efullname"] = "";
            Save(hashobj);
            return AppUtils.FetchValue<ulong>(hashobj, "vchcode");
        }
    }
}
