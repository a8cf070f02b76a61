/*
 * Collects accounting entry rows (dlya) for a bill and checks that they balance. It then inserts
 * them and adds their amounts to the running totals of the accounts in atype. Receivable and
 * payable postings also adjust the partner's artotal and aptotal in btype. Every PrepareDlya
 * overload ends in one of the two full overloads, which build a row and queue it in dlyas. Post
 * checks, writes, applies balances and clears that queue, so Prepare calls must come before Post.
 * Redword reverses a stored voucher under a new voucher code. Per-profile maps between system
 * account typeIds and ids are cached in the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Carpa.Web.Script;
using Top4Net.Nop;
using System.Web;

namespace Narnia.Bill
{
    public class AccountPoster
    {
        /// <summary>
        /// Default row keys: ktypeid is the store field name passed to FillDetailInfo and zeroed in
        /// WriteDlyas, and btypeid is where ModifyATypes reads the partner.
        /// </summary>
        const string default_KTypeIdField = "ktypeid";
        const string default_BTypeIdField = "btypeid";

        private DbHelper dbHelper;
        /// <summary>
        /// Rows queued by PrepareDlya and consumed by Post. Post clears the queue only after every
        /// step succeeds, so queued rows stay if a step throws.
        /// </summary>
        private HashObjectList dlyas;
        /// <summary>
        /// Reverse of atypes (account id to system typeId). Both maps are filled together by
        /// LoadATypes from system accounts of one profile.
        /// </summary>
        private Dictionary<ulong, string> atypes2;
        private Dictionary<string, ulong> atypes;
        /// <summary>
        /// Ids of the system receivable and payable accounts. Postings to these two go through
        /// ModifyBType instead of being added straight to atype.
        /// </summary>
        private ulong recvableTypeId;
        private ulong payableTypeId;
        private ulong profileId;
        private ISessionGateway session;

        public AccountPoster(DbHelper dbHelper)
            : this(dbHelper, AppUtils.GetProfileId(), AppUtils.CurrentSession,
                "0000100005", // 应收帐款
                "0000200001") // 应付帐款
        {
        }

        /// <summary>
        /// session is assigned first because GetATypes and GetATypes2 read it. Both typeId
        /// arguments must be system account typeIds of this profile, or the dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public AccountPoster(DbHelper dbHelper, ulong profileId, ISessionGateway session, string recvable_atypetypeid, string payable_atypetypeid)
        {
            this.session = session;
            this.dbHelper = dbHelper;
            this.profileId = profileId;
            this.dlyas = new HashObjectList();
            this.atypes = this.GetATypes(dbHelper, profileId);
            this.atypes2 = this.GetATypes2(dbHelper, profileId);
            this.recvableTypeId = atypes[recvable_atypetypeid];
            this.payableTypeId = atypes[payable_atypetypeid];
        }

        /// <summary>
        /// Overloads taking a system typeId string resolve the account id through atypes, so an
        /// unknown typeId throws KeyNotFoundException before anything is queued.
        /// </summary>
        public void PrepareDlya(IHashObject bill, string aTypeTypeId_sys, decimal total)
        {
            this.PrepareDlya(bill, this.atypes[aTypeTypeId_sys], aTypeTypeId_sys, total);
        }

        /// <summary>
        /// The PrepareSecondAcountDlya variants always use usedtype 1 and the default ktypeid
        /// field, and pass btype_field so the partner comes from that bill field.
        /// </summary>
        public void PrepareSecondAcountDlya(IHashObject bill, string aTypeTypeId_sys, decimal total,string btype_field)
        {
            this.PrepareDlya(bill, this.atypes[aTypeTypeId_sys], aTypeTypeId_sys, total,"", 1, default_KTypeIdField, string.Empty, btype_field);
        }

        public void PrepareSecondAcountDlya(IHashObject bill, string aTypeTypeId_sys, decimal total, string btype_field,string comment)
        {
            this.PrepareDlya(bill, this.atypes[aTypeTypeId_sys], aTypeTypeId_sys, total, comment, 1, default_KTypeIdField, string.Empty, btype_field);
        }

        public void PrepareSecondAcountDlya(IHashObject bill, ulong aTypeId,string aTypeTypeId, decimal total,string comment, string btype_field)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, comment, 1, default_KTypeIdField, string.Empty, btype_field);
        }

        public void PrepareDlya(IHashObject bill, string aTypeTypeId_sys, decimal total,int usedType, string comment)
        {
            this.PrepareDlya(bill, this.atypes[aTypeTypeId_sys], aTypeTypeId_sys, total,comment,usedType, default_KTypeIdField);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, "", 0);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, int usedType)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, "", usedType);
        }

        public void PrepareDlya(IHashObject bill, string aTypeTypeId_sys, decimal total, string ktypeidField)
        {
            this.PrepareDlya(bill, this.atypes[aTypeTypeId_sys], aTypeTypeId_sys, total, "", 0,ktypeidField);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, string ktypeidField)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, "", 0, ktypeidField);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, string comment, int usedType)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, comment, usedType, default_KTypeIdField);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, string comment, int usedType, string ktypeidField)
        {
            this.PrepareDlya(bill, aTypeId, aTypeTypeId, total, comment, usedType, ktypeidField, string.Empty);
        }

        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, string comment,int usedType, string ktypeidField, string eshopOrderNo)
        {
            // A zero amount queues nothing, so it writes no row and changes no balance.
            if (total == 0) return;

            HashObject dlya = new HashObject();
            // ktypeidField is handed on so the caller chooses which bill field FillDetailInfo uses
            // for the store.
            BillUtils.FillDetailInfo(bill, dlya, ktypeidField);
            dlya["comment"] = comment;
            dlya["usedtype"] = usedType;
            // Each row gets a fresh id as its dlyorder.
            dlya["dlyorder"] = DbHelper.NewCuid();
            dlya["atypeid"] = aTypeId;
            dlya["total"] = total;
            dlya["atypetypeid"] = aTypeTypeId;
            // The shorter overloads pass string.Empty here and an empty comment.
            dlya["eshoporderno"] = eshopOrderNo;

            this.dlyas.Add(dlya);
        }

        /// <summary>
        /// Same as the overload above, except that btype_field is also passed to FillDetailInfo.
        /// Only the PrepareSecondAcountDlya variants call it.
        /// </summary>
        public void PrepareDlya(IHashObject bill, ulong aTypeId, string aTypeTypeId, decimal total, string comment, int usedType, string ktypeidField, string eshopOrderNo, string btype_field)
        {
            if (total == 0) return;

            HashObject dlya = new HashObject();
            BillUtils.FillDetailInfo(bill, dlya, ktypeidField, btype_field);

            
            dlya["comment"] = comment;
            dlya["usedtype"] = usedType;
            dlya["dlyorder"] = DbHelper.NewCuid();
            dlya["atypeid"] = aTypeId;
            dlya["total"] = total;
            dlya["atypetypeid"] = aTypeTypeId;
            dlya["eshoporderno"] = eshopOrderNo;

            this.dlyas.Add(dlya);
        }

        public void Post()
        {
            if (this.dlyas.Count == 0) return;
            // The balance check runs before any insert, so an unbalanced set writes no rows and
            // touches no totals.
            this.CheckDlyas(this.dlyas);
            this.WriteDlyas(this.dlyas);
            this.ModifyATypes(this.dlyas, false);
            // Clearing lets the same poster be used for another bill without posting these rows
            // twice.
            this.dlyas.Clear();
        }

        public void Redword(ulong vchcode, ulong new_vchcode)
        {
            // Loads the stored rows of the voucher being reversed.
            IHashObjectList dlyaList = BillUtils.LoadDlya(dbHelper, vchcode);
            // Balances are reversed using the original totals, with the redword flag negating each
            // one. This must run before the loop below negates the totals, or the two negations
            // would cancel and the original amounts would be applied again.
            this.ModifyATypes(dlyaList, true);
            foreach (IHashObject dlya in dlyaList)
            {
                dlya["vchcode"] = new_vchcode;
                dlya["redword"] = true;
                // Convert.ToDecimal accepts whatever numeric type was loaded, and the stored value
                // is then a boxed decimal, which the direct casts in CheckDlyas and GetDisplayText
                // require.
                dlya["total"] = -Convert.ToDecimal(dlya["total"]);
            }

            this.CheckDlyas(dlyaList);
            this.WriteDlyas(dlyaList);
        }

        /// <summary>
        /// Returns the scale of a decimal. decimal.GetBits element 3 holds the scale in bits 16 to
        /// 23 and the sign in bit 31. Shifting left by 1 drops the sign, and shifting right by 17
        /// brings the scale down to bits 0 to 7. Trailing zeros count: 1.2345m gives 4, and
        /// 1.23450m gives 5.
        /// </summary>
        int GetDecimals(decimal d)
        {
            int[] bits = decimal.GetBits(d);
            int exponent = bits[3];
            return (exponent << 1) >> 17;
        }

        /// <summary>
        /// Throws if any row lacks atypetypeid or has more than 4 decimal places. The
        /// five-character prefix of the typeId decides the sign: 00001 and 00004 add, 00002 and
        /// 00003 subtract, and any other prefix is ignored. The sum must be zero, so an asset row
        /// of 100 and an income row of 100 give 100 - 100 = 0 and pass. Substring throws if a
        /// typeId is shorter than 5 characters.
        /// </summary>
        void CheckDlyas(IHashObjectList dlyaList)
        {
            decimal total = 0;

            foreach (HashObject dlya in dlyaList)
            {
                string atypetypeid = (string)dlya["atypetypeid"];
                if (string.IsNullOrEmpty(atypetypeid)) throw new Exception("请开发人员提供atypetypeid！");
                string type_first5 = atypetypeid.Substring(0, 5);
                decimal toTalMoney = (decimal)dlya["total"];
                if (GetDecimals(toTalMoney) > 4) throw new Exception("该单据的会计凭证金额小数位数超过4位，请处理！\r\n\r\n" + GetDisplayText(dlyaList));

                if (type_first5 == "00001" || type_first5 == "00004")//资产、费用类
                {
                    total += toTalMoney;
                }
                else if (type_first5 == "00002" || type_first5 == "00003")//负债、收入
                {
                    total -= toTalMoney;
                }
            }

            if (total != 0) throw new Exception("该单据的会计凭证不平，请检查！\r\n\r\n" + GetDisplayText(dlyaList));
        }

        /// <summary>
        /// Builds one line per row as typeId, a colon with spaces, and the total, joined by CRLF.
        /// It is appended to the exception messages above.
        /// </summary>
        string GetDisplayText(IHashObjectList dlyaList)
        {
            StringBuilder sb = new StringBuilder();

            foreach (HashObject dlya in dlyaList)
            {
                string atypetypeid = (string)dlya["atypetypeid"];
                decimal toTalMoney = (decimal)dlya["total"];
                if(sb.Length>0)sb.Append("\r\n");
                sb.Append(atypetypeid);
                sb.Append(":    ");
                sb.Append(toTalMoney);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Columns passed to dbHelper.Insert for each dlya row.
        /// </summary>
        static string[] dlya_fieldNames = new string[] { 
            "vchcode", 
            "atypeid", 
            "btypeid", 
            "etypeid", 
            "ktypeid", 
            "total", 
            "date", 
            "vchtype", 
            "dlyorder", 
            "profileid", 
            "comment",
        "usedtype",
        "period",
        "redword",
        "deptid",
        "eshoporderno"
        };

        private void WriteDlyas(IHashObjectList dlyaList)
        {
            foreach (HashObject dlya in dlyaList)
            {
                // Fresh rows get redword false, while rows coming from Redword already carry true.
                if (!dlya.ContainsKey("redword")) dlya["redword"] = false;
                // Writes a literal 0 for etypeid, deptid and ktypeid whenever FetchValue reads
                // them as zero, so each insert has a value for those columns.
                if (AppUtils.FetchValue<ulong>(dlya, "etypeid") == 0uL) dlya["etypeid"] = 0;
                if (AppUtils.FetchValue<ulong>(dlya, "deptid") == 0uL) dlya["deptid"] = 0;
                if (AppUtils.FetchValue<ulong>(dlya, default_KTypeIdField) == 0uL) dlya[default_KTypeIdField] = 0;

                dbHelper.Insert("dlya", dlya_fieldNames, dlya);
            }
        }

        private void ModifyATypes(IHashObjectList dlyaList, bool redword)
        {
            foreach (HashObject dlya in dlyaList)
            {
                ulong atypeid = DbHelper.ParseCuid(dlya["atypeid"]);
                decimal total = Convert.ToDecimal(dlya["total"]);
                // The partner is always read from the btypeid key of the row, whichever
                // btype_field filled it.
                ulong btypeid = DbHelper.ParseCuid(dlya[default_BTypeIdField]);
                if (redword) total = -total;
                this.ModifyAType(atypeid, total, btypeid);
            }
        }

        /// <summary>
        /// An ordinary account gets the amount added directly. A receivable or payable account
        /// first goes through ModifyBType, which turns the amount into receivable and payable
        /// increments. Each nonzero increment is then added to the matching system account.
        /// </summary>
        private void ModifyAType(ulong atypeid, decimal total, ulong btypeid)
        {
            if (!this.IsRecvPayAccount(atypeid))
            {
                this.WriteAType(atypeid, total);
            }
            else
            {
                decimal arTotal_x;
                decimal apTotal_x;

                this.ModifyBType(btypeid, atypeid, total, out arTotal_x, out apTotal_x);

                if (arTotal_x != 0) this.WriteAType(this.recvableTypeId, arTotal_x);
                if (apTotal_x != 0) this.WriteAType(this.payableTypeId, apTotal_x);
            }
        }

        /// <summary>
        /// Adds value to one account's total, limited to this profile. Every call adds its three
        /// parameters just before its statement.
        /// </summary>
        public void WriteAType(ulong id, decimal value)
        {
            this.dbHelper.AddParameter("@id", id);
            this.dbHelper.AddParameter("@value", value);
            this.dbHelper.AddParameter("@profileid", this.profileId);
            this.dbHelper.ExecuteNonQuerySQL("update atype set total=total+@value where id=@id and profileid=@profileid");
        }

        private bool IsRecvPayAccount(ulong atypeid)
        {
            return atypeid == this.recvableTypeId || atypeid == this.payableTypeId;
        }

        /// <summary>
        /// Locks the partner row and turns the amount into a receivable-direction figure, negated
        /// for the payable account. A positive figure adds to artotal and a negative one adds its
        /// size to aptotal. If both totals would then be positive, the smaller one is netted off
        /// both increments. Example: artotal 0, aptotal 50, receivable 30. This gives arTotal_x 30
        /// and artotal 30. Then min(30, 50) = 30 leaves arTotal_x 0 and apTotal_x -30, so aptotal
        /// falls to 20 and the payable account drops 30.
        /// </summary>
        private void ModifyBType(ulong btypeid, ulong atypeid, decimal total, out decimal arTotal_x, out decimal apTotal_x)
        {
            dbHelper.AddParameter("@btypeid", btypeid);
            // for update locks the partner row for the rest of the transaction, so concurrent
            // postings to the same partner read its totals one at a time.
            DataRow rowTotal = dbHelper.ExecuteSingleRowSQL("select artotal, aptotal from btype where id=@btypeid for update");
            decimal artotal = (decimal)rowTotal["artotal"];
            decimal aptotal = (decimal)rowTotal["aptotal"];

            decimal total_x = 0;

            // Only the payable system typeId flips the sign. An increase on a payable account is
            // treated as moving the partner toward the payable side.
            if (atypes2[atypeid] == "0000200001")//应付
                total_x = -total;
            else
                total_x = total;

            arTotal_x = 0m;
            apTotal_x = 0m;
            if (total_x > 0)
            {
                arTotal_x = total_x;
                artotal += arTotal_x;
            }
            else if (total_x < 0)
            {
                apTotal_x = -total_x;
                aptotal += apTotal_x;
            }
            // Netting applies only when both totals are above zero after the increment. The result
            // is that a partner does not show both a receivable and a payable.
            if (aptotal > 0 && artotal > 0)
            {
                decimal total_y;
                total_y = Math.Min(artotal, aptotal);
                apTotal_x = apTotal_x - total_y;
                arTotal_x = arTotal_x - total_y;
            }

            // The partner id is added again together with the two increments for the update
            // statement.
            dbHelper.AddParameter("@btypeid", btypeid);
            dbHelper.AddParameter("@artotal_x", arTotal_x);
            dbHelper.AddParameter("@aptotal_x", apTotal_x);
            dbHelper.ExecuteNonQuerySQL("update btype set artotal=artotal+@artotal_x, aptotal=aptotal+@aptotal_x where id=@btypeid");
        }

        /// <summary>
        /// Reads the per-profile map from the session and loads it on a miss. LoadATypes fills both
        /// session keys at once, so a later GetATypes2 call finds its map already cached.
        /// </summary>
        private Dictionary<string, ulong> GetATypes(DbHelper dbHelper, ulong profileId)
        {
            string sessionKey = profileId.ToString() + "__atypes";
            if (session[sessionKey] == null)
            {
                LoadATypes(dbHelper, profileId);
            }
            return (Dictionary<string, ulong>)session[sessionKey];
        }

        private Dictionary<ulong, string> GetATypes2(DbHelper dbHelper, ulong profileId)
        {
            string sessionKey = profileId.ToString() + "__atypes2";
            if (session[sessionKey] == null)
            {
                LoadATypes(dbHelper, profileId);
            }
            return (Dictionary<ulong, string>)session[sessionKey];
        }

        private void LoadATypes(DbHelper dbHelper, ulong profileId)
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Only system rows (sysrow=1) are loaded. The casts below need typeId to be a string
            // and id to be a ulong. A duplicate typeId or id makes Dictionary.Add throw
            // ArgumentException.
            DataTable dt = dbHelper.ExecuteSQL(" select id, typeId from atype where profileid = @profileid and sysrow=1");
            Dictionary<string, ulong> atypes = new Dictionary<string, ulong>();
            Dictionary<ulong, string> atypes2 = new Dictionary<ulong, string>();
            foreach (DataRow dr in dt.Rows)
            {
                string key = (string)dr["typeId"];
                ulong id = (ulong)dr["id"];
                atypes.Add(key, id);
                atypes2.Add(id, key);
            }
            // Concatenating profileId with the suffix gives the same key string that GetATypes and
            // GetATypes2 build with ToString.
            session[profileId + "__atypes"] = atypes;
            session[profileId + "__atypes2"] = atypes2;
        }
    }
}
