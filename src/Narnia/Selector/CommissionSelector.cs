/*
 * Sets up a selector page over ptype records with commission totals. It reads ktypeid, btypeid,
 * vchType, the filter text and mode, and the selection options from the request, then hands them
 * to CommissionSelectorPagerSource. With no filter text, the list reopens at the parent node last
 * selected, which the base class stores under the two keys overridden below.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Utility;

namespace Narnia.Selector
{
    [NeedLogin]
    public class CommissionSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            this.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo,LimitAction.InsertOrCopy);
            base.Initialize();
            ulong profileId = AppUtils.GetProfileId();
            ulong ktypeid = DbHelper.ParseCuid(this.Request.QueryString["KTypeId"]);
            ulong btypeid = DbHelper.ParseCuid(this.Request.QueryString["BTypeId"]);
            ulong lastSelectedParId = 0;
            string lastSelectedTypeId = "00000";
            string filterStr = this.Request.QueryString["FilterStr"];
            string filterMode = this.Request.QueryString["FilterMode"];
            int vchtype = 0;
            // int.Parse throws on a non-numeric vchType, and an absent vchType leaves 0, which
            // picks the column set without unit prices.
            if (this.Request.QueryString["vchType"] != null)
                vchtype = int.Parse(this.Request.QueryString["vchType"].ToString());

            // An empty mode becomes quickquery, which matches usercode, fullname and namepy at
            // once.
            if (string.IsNullOrEmpty(filterMode))
                filterMode = "quickquery";

            bool isFilter = false;
            // Any filter text switches to a flat search, and the remembered parent is then not
            // read.
            if (!string.IsNullOrEmpty(filterStr))
            {
                isFilter = true;
            }
            else
            {
                // The remembered parent is used only when browsing. Otherwise parid stays 0, which
                // the helper later replaces with the ptype root id.
                if (this[LastSelectedParId_Key] != null)
                {
                    lastSelectedParId = (ulong)this[LastSelectedParId_Key];
                    lastSelectedTypeId = (string)this[LastSelectedParTypeId_Key];
                }
            }

            bool multiSelect = Convert.ToBoolean(this.Request["MultiSelect"]);
            this.Context["multiSelect"] = multiSelect;

            bool hideStoppedItem = Convert.ToBoolean(this.Request["HideStoppedItem"]);

            // The value is "5" when op is absent and "1" when op is present in any form, and it
            // becomes the g.type condition on commission rows.
            string type = this.Request["op"] == null ? "5" : "1";
            this.Context["filterMode"] = filterMode;
            this.Context["filterStr"] = filterStr;
            this.Context["dataSource"] = new CommissionSelectorPagerSource(AppUtils.ConnectionString, profileId,  ktypeid, vchtype, btypeid, isFilter, filterMode, filterStr, lastSelectedParId, lastSelectedTypeId, type, hideStoppedItem);
        }
        /// <summary>
        /// The key under which the base class keeps the last selected parent id.
        /// </summary>
        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedPTypeParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedPTypeParTypeId"; }
        }
    }
}
