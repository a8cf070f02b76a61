/*
 * Edit page for a membership card type. Initialize sets the checkbox states from the row passed in
 * pageParams. Modify inserts or updates that type in vipcardtypes for the current profile, after
 * checking the permission that matches the operation.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPTypeEdit : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardType, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.Print);

            base.Initialize();
            // integralEnable stays true for a new type. For an existing type it is replaced below
            // by the result of VIPTypeListHelper.ChechIntegralEnable.
            Context["integralEnable"] = true;

            // A null pageParams means a new card type, so all checkboxes start cleared.
            if (pageParams== null)
            {
                Context["integralP"] = false;
                Context["limitcheck"] = false;
                Context["limitdatecheck"] = false;
            }
            else
            {
                bool integralP = AppUtils.FetchValue<Boolean>(pageParams, "integral");
                
                Context["integralP"] = integralP;
                Context["limitcheck"] = AppUtils.FetchValue<Boolean>(pageParams, "extend");
                // limitperiodtime must be present, because ToString on a null entry throws. Only
                // the value "4" checks the date-limit box.
                string limitperiodtime = pageParams["limitperiodtime"].ToString();
                if (limitperiodtime == "4") Context["limitdatecheck"] = true;
                else Context["limitdatecheck"] = false;

                using(DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    VIPTypeListHelper helper = new VIPTypeListHelper(dbHelper);
                    Context["integralEnable"] = helper.ChechIntegralEnable(pageParams["cardtypeid"]);
                }
            }
        }

        /// <summary>
        /// 将JS传入的数据保留两位小数
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        [WebMethod]
        public decimal GetRoundData(decimal number)
        {
            // Math.Round uses banker's rounding by default. So 2.345 gives 2.34, and 2.355 gives
            // 2.36.
            return Math.Round(number, 2);
        }

        /// <summary>
        /// 新建或修改会员卡型
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [WebMethod]
        public HashObject Modify(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Runs before either write, on the same helper that the insert and update branches
                // use.
                AppUtils.CheckProfileCanModify(dbHelper);

                // A null cardtypeid means a new type. A new type needs the InsertOrCopy permission
                // and gets a fresh Cuid; an existing type needs ModifyOrDelete.
                if (data["cardtypeid"] == null)
                {
                    bool permit = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.InsertOrCopy);
                    if (!permit)
                        throw new Exception("您没有新增的权限！");

                   
                    data["cardtypeid"] = Cuid.NewCuid();
                    data["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("vipcardtypes", data);
                }
                else
                {
                    bool permit = UserLimitPower.GetLoginUserPower(LimitName.VIPCardType, LimitAction.ModifyOrDelete);
                    if (!permit)
                        throw new Exception("您没有修改的权限！");

                    data["profileid"] = AppUtils.GetProfileId();
                    dbHelper.AddParameter("@cardtypeid", data["cardtypeid"]);
                    dbHelper.AddParameter("@profileid", data["profileid"]);
                    // The existence check is scoped to the current profile. An id from another
                    // profile is rejected before Update, which keys only on cardtypeid.
                    if (dbHelper.SelectFirstRow("select cardtypeid from vipcardtypes where cardtypeid=@cardtypeid and profileid=@profileid") == null)
                        throw new Exception("该会员卡类型不存在！");
                    dbHelper.Update("vipcardtypes", "cardtypeid", data);
                }
                
                // Returns data with the generated cardtypeid and profileid filled in, so the
                // script holds the keys of the saved row.
                return data;
            }
        }
    }
}
