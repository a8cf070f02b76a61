/*
 * Shows a one-time list of error messages left in the session by earlier operations. Whether the
 * deliverySendErrors request value is present chooses between the delivery-send list and the
 * listing-goods list; the chosen session entry is cleared after reading, so a second load finds it
 * empty. Each entry's text is trimmed into a row, and PagerSource serves the rows page by page.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.EShop2
{
    /// <summary>
    /// ErrorInfo 的摘要说明
    /// </summary>
    [Carpa.Web.Script.NeedLogin]
    public class ErrorInfo : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            ArrayList arr = new ArrayList();
            if (string.IsNullOrEmpty(Request["deliverySendErrors"]))
            {
                arr = (ArrayList)Session["ListingGoodsError"];
                Session["ListingGoodsError"] = null;
                Context["title"] = "错误信息列表";
            }
            else
            {
                arr = (ArrayList)Session["deliverySendErrors"];
                Session["deliverySendErrors"] = null;
                Context["title"] = "订单发货信息列表";
            }
            Context["hintText"] = Request["HintText"];
            // A non-empty Title request value overrides the default title.
            string title = Request["Title"];
            if(!string.IsNullOrEmpty(title))
                Context["title"] = title;

            Carpa.Web.Script.HashObjectList list = new Carpa.Web.Script.HashObjectList();
            // A missing session entry gives a null list, which is treated as empty.
            foreach (object obj in arr ?? new ArrayList())
            {
                Carpa.Web.Script.HashObject ho = new Carpa.Web.Script.HashObject();
                ho["errorInfo"] = obj.ToString().Trim();
                list.Add(ho);
            }
            Context["datasource"] = new PagerSource(list);
        }

        #region class PagerSource

        [Serializable]
        public class PagerSource : Carpa.Web.Script.PagerDataSource
        {
            private Carpa.Web.Script.HashObjectList data = new Carpa.Web.Script.HashObjectList();

            public PagerSource(Carpa.Web.Script.HashObjectList data)
            {
                this.data = data;
            }

            public override int GetItemCount()
            {
                return data.Count;
            }

            public override object GetItemList(int first, int count)
            {
                IHashObjectList list = new Carpa.Web.Script.HashObjectList();
                // Stops at the end of data, e.g. 25 rows with first 20 and count 10 return rows 20
                // to 24; a first at or past the end returns an empty list.
                for (int i = first, e = Math.Min(first + count, data.Count); i < e; ++i )
                {
                    list.Add(data[i]);
                }
                return list;
            }
        }

        #endregion
    }

}
