/*
 * Prepares the page for adding a freight bill. Initialize puts the current time, the company info,
 * the list of freight counterparts, the saved default freight counterpart id and the registered
 * mail numbers into Context for the page script. SaveDefaultFreightBtype stores a new default
 * under the same system key that GetFreightBtypId reads.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Narnia.Common;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    /// <summary>
    /// 添加运费单
    /// </summary>
    public class AddFreightBill : DbPage
    {
       
        public override void Initialize()
        {
            base.Initialize();
            Context["sendTime"] = DateTime.Now;
            GoodsSendDesktopPageHelper sendHelper = new GoodsSendDesktopPageHelper(base.DbHelper);
            Context["companyInfo"] = sendHelper.ReadCompanyInfo();
            Context["FreightBTypeList"] = GetAllFreightBtype();
            Context["fid"] = GetFreightBtypId();
            GetRegMailNoList();
        }

        //获得默认物流ID
        private ulong GetFreightBtypId()
        {
            // The string "0" is passed as the fallback for when the key has no stored value.
            return AppUtils.GetSysData<ulong>(base.DbHelper, "defaultFreightBTypeId", "0");
        }

        //获得所有物流往来单位
        private IHashObjectList GetAllFreightBtype()
        {
            string sql = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";

            // Uses its own DbHelper, disposed after the select, instead of the page's DbHelper.
            using (DbHelper dbhelper = AppUtils.CreateDbHelper())
            {
                dbhelper.AddParameter("@profileid", AppUtils.GetProfileId());
                return dbhelper.Select(sql);
            }
        }

        //保存默认物流往来单位
        [WebMethod]
        public void SaveDefaultFreightBtype(string id)
        {
            // The id is stored exactly as the page sends it.
            AppUtils.SetSysData(this.DbHelper, "defaultFreightBTypeId",id);
        }

        //获取所有正常的网点id
        public void GetRegMailNoList()
        {
            Context["regmailno"] = Global.RegMailNo;
        }
    }
}
