/*
 * Login-gated page that turns a string of one-digit barcode codes into a list of id and name
 * choices. Initialize sets isauto from the raw request value. BuildBarTypeList then swaps an empty
 * or manual value for the default and adds one item per character through CreateBarTypeItem.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypeBarType : DbPage
    {
        private const string cManual = "9";
        public override void Initialize()
        {
            base.Initialize();

            string bartype = Request["BarType"];
            Context["isauto"] = bartype != cManual;
            Context["list"] = BuildBarTypeList(bartype);
        }

        private IHashObjectList BuildBarTypeList(string bartype)
        {
            if (String.IsNullOrEmpty(bartype) || bartype == cManual)
            {
                PTypeEditHelper helper = new PTypeEditHelper(DbHelper);
                bartype = helper.GetDefaultBarType();
            }

            IHashObjectList bartypeList = new HashObjectList();
            CreateBarTypeItem(bartypeList, "-1", "商品条码");
            ulong pBartypeId;
            string barId;
            string barName;
            // Each character is one code, so "58" yields items "5" and "8" after the fixed "-1"
            // item. Code 8 gets a fixed name, and other codes get the property title with a
            // suffix. A non-digit character makes Convert.ToUInt64 throw.
            foreach (char c in bartype)
            {
                barId = c.ToString();
                pBartypeId = Convert.ToUInt64(barId);
                switch (pBartypeId)
                {
                    case 8:
                        CreateBarTypeItem(bartypeList, barId, "单位条码");
                        break;
                    default:
                        {
                            barName = String.Format("{0}条码", AppUtils.PTypePropInfos.GetPropTitle(pBartypeId));
                            CreateBarTypeItem(bartypeList, barId, barName);
                        }
                        break;
                }
            }
            return bartypeList;
        }
        private void CreateBarTypeItem(IHashObjectList list, string barId, string barName)
        {
            IHashObject bartype = new HashObject();
            bartype["barid"] = barId;
            bartype["barname"] = barName;
            list.Add(bartype);
        }
    }
}
