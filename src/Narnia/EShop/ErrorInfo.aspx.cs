/*
 * Builds the paged message list for the error page. It reads an ArrayList of messages from session
 * and turns each trimmed message into one row under errorInfo. The rows go to the page through a
 * pager source that returns them by position.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class ErrorInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            ArrayList alistinfo = new ArrayList();
            // With no deliverySendErrors value in the request, the listing errors are shown; any
            // non-empty value switches to the delivery errors kept in session.
            if (string.IsNullOrEmpty(Request["deliverySendErrors"]))
            {
                alistinfo = (ArrayList)Session["ListingGoodsError"];
                Context["title"] = "错误信息列表";
            }
            else
            {
                alistinfo = (ArrayList)Session["deliverySendErrors"];
                Context["title"] = "订单发货信息列表";
            }
            HashObjectList hl = new HashObjectList();
            // A missing session entry gives an empty list instead of a failure.
            foreach (var item in alistinfo ?? new ArrayList())
            {
                HashObject errorHash = new HashObject();
                errorHash["errorInfo"] = item.ToString().Trim();
                hl.Add(errorHash);
            }
            Context["datasource"] = new PagerSource(hl);
        }


        [Serializable()]
        public class PagerSource : PagerDataSource
        {
            private HashObjectList data = new HashObjectList();
            public PagerSource(HashObjectList data)
            {
                this.data = data;
            }

            public override int GetItemCount()
            {
                return data.Count;
            }

            public override object GetItemList(int first, int count)
            {
                IHashObjectList ds = new HashObjectList();
                // Clamps the slice to the list end: with 25 rows, first 20 and count 10 return
                // rows 20 to 24.
                int end = Math.Min(first + count, data.Count);
                for (int i = first; i < end; i++)
                {
                    ds.Add(data[i]);
                }
                return ds;
            }
        }
    }
}
