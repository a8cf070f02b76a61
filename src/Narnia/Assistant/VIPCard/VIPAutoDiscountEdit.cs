/*
 * Serves a login-protected page for editing automatic VIP-card discount tiers. Each tier is a
 * range from a lower to an upper amount with a discount rate, for one card type in the current
 * profile. The page class opens a DbHelper for each request and passes it to
 * VIPAutoDiscountEditHelper, which runs the SQL. Initialize checks the view right and puts the
 * card types that have auto discount enabled into Context["datasource"]. Save validates one tier
 * and then inserts or updates it, and GetTotal reports the highest upper bound stored for a card
 * type.
 */
namespace Narnia.Assistant.VIPCard
{
	using System;
	using System.Data;
	using System.Linq;
	using System.Web;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using Carpa.Web.Script;
    using Carpa.Web.Ajax;
	
	[NeedLogin]
    public class VIPAutoDiscountEdit  : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            // The view-or-execute right is checked first, before the base page is initialized or
            // any query runs.
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.ViewOrExecute);

            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPAutoDiscountEditHelper helper = new VIPAutoDiscountEditHelper(dbHelper);
                Context["datasource"] = helper.DoQuery();
            }
        }

        [WebMethod]
        public HashObject Save(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The profile-modify check runs before the helper touches any data, and ahead of
                // Save's own insert and modify permission checks.
                AppUtils.CheckProfileCanModify(dbHelper);
                VIPAutoDiscountEditHelper helper = new VIPAutoDiscountEditHelper(dbHelper);
                return helper.Save(data);
            }


        }
        [WebMethod]
        public decimal GetTotal(ulong cardtypeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPAutoDiscountEditHelper helper = new VIPAutoDiscountEditHelper(dbHelper);
                return helper.GetTotal(cardtypeid);
            }
        }

    }

    public class VIPAutoDiscountEditHelper
    {
        private DbHelper dbHelper;

        public VIPAutoDiscountEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Returns the largest discountend among this card type's tiers in the current profile; for
        /// example, tiers 0–500 and 500–1000 give 1000. MAX over no rows comes back as DBNull, and
        /// a missing row is handled as well, so both cases return 0.
        /// </summary>
        public decimal GetTotal(ulong cardtypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", cardtypeid);
            decimal result;
            string sql = "select max(discountend) as total from vipcardautodiscounts where profileid=@profileid and cardtypeid=@cardtypeid";
            IHashObject hash = dbHelper.SelectFirstRow(sql);
            if (hash == null || hash["total"] == DBNull.Value)
                result = 0;
            else
                result = Convert.ToDecimal(hash["total"]);
            return result;
        }
        public DataTable DoQuery()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Lists only the card types in the current profile that have autodiscount=1, and this
            // table becomes the page's data source.
            return dbHelper.ExecuteSQL("select cardtypeid,cardtypename from vipcardtypes where profileid=@profileid and autodiscount=1");
        }
        public  HashObject Save(HashObject data)
        {
            dbHelper.AddParameter("@cardtypeid", data["cardtypeid"]);
            string sql = "select count(0) from vipcardtypes where cardtypeid = @cardtypeid";
            // Throws when no card type row with this id exists; this count is not limited to the
            // current profile.
            if (int.Parse(dbHelper.ExecuteScalerSQL(sql).ToString()) == 0)
            {
                throw new Exception("此VIP卡类型已经被删除，不能进行当前操作！");
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@CardTypeid", data["cardtypeid"]);
            dbHelper.AddParameter("@DiscountBegin", data["discountbegin"]);
            dbHelper.AddParameter("@DiscountEnd", data["discountend"]);
            IHashObject hash;
            // A null autoid marks a new tier. The query looks for any tier of the same card type
            // and profile whose range overlaps the new one, and ranges that only touch are
            // allowed. For example, with an existing tier of 100–500, a new tier of 500–800
            // matches none of the four conditions. A new tier of 400–800 matches the third
            // condition (100 <= 400 and 500 > 400) and is rejected.
            if (data["autoid"] == null)
            {
                hash = dbHelper.SelectFirstRow(@"select * from VIPCardAutoDiscounts where CardTypeid=@CardTypeid and profileid=@profileid
                                                                                 and ((DiscountBegin >= @DiscountBegin and DiscountEnd <= @DiscountEnd)   
                                                                                 or  (DiscountBegin < @DiscountEnd and DiscountEnd >= @DiscountEnd)     
                                                                                 or  (DiscountBegin <= @DiscountBegin and DiscountEnd > @DiscountBegin)  
                                                                                 or  (DiscountBegin <= @DiscountBegin and DiscountEnd >= @DiscountEnd))  ");
            }
            else
            {
                // When editing, the tier's own row is left out with autoid!=@autoid, so it is not
                // counted as overlapping itself.
                dbHelper.AddParameter("@autoid", data["autoid"]);
                hash = dbHelper.SelectFirstRow(@"select * from VIPCardAutoDiscounts where CardTypeid=@CardTypeid and profileid=@profileid and autoid!=@autoid
                                                                                 and ((DiscountBegin >= @DiscountBegin and DiscountEnd <= @DiscountEnd)   
                                                                                 or  (DiscountBegin < @DiscountEnd and DiscountEnd >= @DiscountEnd)     
                                                                                 or  (DiscountBegin <= @DiscountBegin and DiscountEnd > @DiscountBegin)  
                                                                                 or  (DiscountBegin <= @DiscountBegin and DiscountEnd >= @DiscountEnd))  ");
            }
            if (hash != null)
                throw new Exception("同类型VIP卡的上下限金额起始不能交叉!");
            // Rounds the rate to two decimals using .NET's default round-to-even rule, so 0.845
            // becomes 0.84.
            data["discountrate"] = Math.Round(Convert.ToDecimal(data["discountrate"]),2);
            bool power;
            // Inserting needs the insert-or-copy right. The new row gets a fresh Cuid as autoid
            // and the current profile id before the whole data object is inserted.
            if (data["autoid"] == null)
            {
                power = UserLimitPower.GetLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.InsertOrCopy);
                if (!power)
                    throw new Exception("您没有新增权限！");
                data["autoid"] = Cuid.NewCuid();
                data["profileid"] = AppUtils.GetProfileId();

                dbHelper.Insert("vipcardautodiscounts", data);
                data["type"] = "n";
            }
            else
            {
                // Updating needs the modify-or-delete right and writes only the listed columns.
                // The type key is set to "n" after an insert or "u" after an update, and the same
                // object is returned to the caller.
                power = UserLimitPower.GetLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.ModifyOrDelete);
                if (!power)
                    throw new Exception("您没有修改权限！");
                String[] updateFields = { "autoid", "cardtypeid", "discountbegin", "discountend", "discountrate", "comment","profileid" };
                dbHelper.Update("vipcardautodiscounts", updateFields, data);
                data["type"] = "u";
            }
            return data;
        }
    }
}
