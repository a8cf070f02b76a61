/*
 * Sets up a selector over freight btype records. It passes insert permission and the filter
 * settings to the page, and builds a FreightSelectorPagerSource that either runs a filtered search
 * or reopens the last selected parent group.
 */
using Carpa.Web.Script;

namespace Narnia.Selector
{
	[NeedLogin]
    public class FreightBTypeSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.InsertOrCopy);
            base.Initialize();

            ulong profileId = AppUtils.GetProfileId();
            ulong parId = 0;
            string parTypeId = string.Empty;
            string filterStr = Request.QueryString["FilterStr"];
            string filterMode = "quickquery";

            bool isFilterMode = false;
            // A non-empty FilterStr switches to filter mode and ignores any remembered parent.
            // filterMode is always quickquery here.
            if (!string.IsNullOrEmpty(filterStr))
            {
                isFilterMode = true;
            }
            else
            {
                // When the BtypeImport session flag is set, it is cleared along with the
                // remembered parent. parId then stays 0, which the helper replaces with the btype
                // root id.
                if (AppUtils.CurrentSession["BtypeImport"] != null)
                {
                    AppUtils.CurrentSession["BtypeImport"] = null;
                    this[LastSelectedParId_Key] = null;
                    this[LastSelectedParTypeId_Key] = null;
                }
                if (this[LastSelectedParId_Key] != null)
                {
                    parId = (ulong)this[LastSelectedParId_Key];
                    parTypeId = (string)this[LastSelectedParTypeId_Key];
                }
            }
            Context["filterMode"] = filterMode;
            Context["filterStr"] = filterStr;
            Context["dataSource"] = new FreightSelectorPagerSource(AppUtils.ConnectionString, profileId, isFilterMode, filterMode, filterStr, parId, parTypeId);
        }

        /// <summary>
        /// Key for the last selected parent id; it is read above and reset when BtypeImport is set.
        /// </summary>
        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedFreightParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedFreightParTypeId"; }
        }
    }
}
