/*
 * Handles recharge cards. It validates a card in the master database, stamps it with the company,
 * profile and employee that used it, and then works on the user's login record in that profile's
 * own database. The master helper is always needed. The profile helper comes from the two-argument
 * constructor, is passed straight to RegisterCharge, or is built from server details found by
 * company name. ChargeMaster validates and stamps the card before the user's login record is
 * changed. CardTypes holds the configured card types, each with a number prefix and a month count.
 */
using System;
using System.Data;
using System.Web;
using Carpa.Web.Script;
using Carpa.Common;
using Carpa.Configuration;

namespace Narnia.Home
{
    /// <summary>
    /// 用来做充值服务
    /// </summary>
    public class ChargeHelper
    {
        /// <summary>
        /// 和充值相关的两个数据库
        /// 这个对象是master表的数据库操作端
        /// </summary>
        private DbHelper dbHelper_master;

        /// <summary>
        /// 这个对象是充值账套的数据库操作端
        /// </summary>
        private DbHelper dbHelper_profile;


        /// <summary>
        /// 首次执行充值时使用的构造函数
        /// 第一次执行充值，需要根据用户名和密码来定位用户所在的账套，然后再做出后续操作
        /// 第一次执行充值不需要操作用户的账户数据数据，因此不需要操作充值账套的数据库
        /// </summary>
        /// <param name="dbHelper_master"></param>
        public ChargeHelper(DbHelper dbHelper_master)
        {
            this.dbHelper_master = dbHelper_master;
        }

        /// <summary>
        /// 充值时使用的构造函数
        /// 如果已经知道账户的充值账套，则可以省去第一次充值所需操作
        /// 此时需要执行相应账套的充值操作。
        /// </summary>
        /// <param name="dbHelper_master"></param>
        /// <param name="dbHelper_profile"></param>
        public ChargeHelper(DbHelper dbHelper_master, DbHelper dbHelper_profile)
        {
            this.dbHelper_master = dbHelper_master;
            this.dbHelper_profile = dbHelper_profile;
        }

        /// <summary>
        /// 充值
        /// 根据传入的用户信息和充值卡信息来执行首次充值
        /// </summary>
        /// <param name="companyname">公司名</param>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="cardno">充值卡卡号</param>
        /// <param name="cardpass">充值卡密码</param>
        /// <returns>充值成功返回重置后的到期时间</returns>
        public DateTime Charge(string companyname, string username, string password, string cardno, string cardpass)
        {
            IHashObject profileInfo = this.GetProfileInfo(companyname);             // 获取账套信息.

            // The helper is disposed when the using block ends, so it must not be kept beyond this
            // call.
            using (DbHelper dbHelper_profile = this.CreateProfileDbHelper(profileInfo))     //创建充值账套的数据库操作对象.
            {

                // The user is looked up by name and the password checked before the card is
                // touched, so a failed login leaves the card unstamped.
                IHashObject userInfo = this.GetUserInfo(dbHelper_profile, (ulong)profileInfo["companyid"],
                    (ulong)profileInfo["profileid"], username, password);                  // 获取用户信息.

                this.ChargeMaster((ulong)userInfo["profileid"], (ulong)userInfo["etypeid"], cardno, cardpass);      //首先充值master数据库，检查充值卡的合法性
                return this.DoCharge(dbHelper_profile, userInfo, cardno);                   // 执行充值
            }
        }

        /// <summary>
        /// 充值
        /// 当知道账套id和用户id的时候，可以调用此函数执行充值
        /// </summary>
        /// <param name="profileId">账套Id</param>
        /// <param name="etypeid">用户Id</param>
        /// <param name="cardno">充值卡卡号</param>
        /// <param name="cardpass">充值卡密码</param>
        /// <returns>充值成功返回重置后的到期时间</returns>
        public DateTime Charge(ulong profileId, ulong etypeid, string cardno, string cardpass)
        {
            // Relies on dbHelper_profile, which only the two-argument constructor sets. Unlike the
            // name-based overload, this one stamps the card before looking up the user.
            this.ChargeMaster(profileId, etypeid, cardno, cardpass);                                       //首先充值master数据库，检查充值卡的合法性
            IHashObject userInfo = this.GetUserInfo(this.dbHelper_profile, profileId, etypeid);            //获取用户的一些信息
            return this.DoCharge(this.dbHelper_profile, userInfo, cardno);                                 //执行充值操作
        }

        /// <summary>
        /// 成功注册时的首次充值
        /// </summary>
        /// <param name="dbHelper_profile">公司账套的数据库访问对象.</param>
        /// <param name="companyId">公司ID</param>
        /// <param name="profileId">账套ID</param>
        /// <param name="etypeId">用户ID</param>
        /// <param name="cardNo">充值卡卡号</param>
        /// <param name="cardPass">充值卡密码</param>
        public void RegisterCharge(DbHelper dbHelper_profile, ulong companyId, ulong profileId, ulong etypeId, string cardNo, string cardPass)
        {
            // The company id is passed in, so ChargeMaster skips its profile-to-company lookup.
            this.ChargeMaster(companyId, profileId, etypeId, cardNo, cardPass);

            DateTime startDate = DateTime.Now.Date;
            // Expiry counts from today's date, not from any earlier expiry date. AddMonths clamps
            // to the end of the month, so the 31st plus one month lands on the last day of a
            // shorter month.
            DateTime expireDate = startDate.AddMonths(this.GetChargeMonths(cardNo));                            // 获取充值后的到期时间.

            dbHelper_profile.AddParameter("@etypeid", etypeId);
            dbHelper_profile.AddParameter("@profileid", profileId);
            dbHelper_profile.AddParameter("@expiredate", expireDate);
            // Sets type to 1, the same value IsFormal treats as a formal user.
            int affectedRows = dbHelper_profile.ExecuteNonQuerySQL("update loginuser set type=1, expiredate=@expiredate where etypeid=@etypeid and profileid=@profileid");
            // The update must hit exactly one loginuser row. Zero rows or several rows raise an
            // exception.
            if (affectedRows != 1) throw new Exception("用户应该先创建，再充值！");
        }

        /// <summary>
        /// 检查充值卡是否可用
        /// </summary>
        /// <param name="cardno">充值卡卡号</param>
        /// <param name="cardpass">充值卡密码</param>
        /// <returns>具体的充值卡ID</returns>
        public ulong CheckCard(string cardno, string cardpass)
        {
            dbHelper_master.AddParameter("@cardno", cardno);
            IHashObject card = dbHelper_master.SelectFirstRow("select * from card where cardno=@cardno");               // 根据卡号获取卡信息.
            // The checks run in this order: the card exists, its status is 0, the password matches
            // exactly, and it has no chargetime yet. The first check that fails decides the error
            // message.
            if (card == null) throw new Exception("指定的充值卡卡号不存在！");
            if (Convert.ToInt32(card["status"]) != 0) throw new Exception("指定的充值卡已被停用！");
            if ((string)card["cardpass"] != cardpass) throw new Exception("充值卡密码错误！");
            if (card["chargetime"] != System.DBNull.Value) throw new Exception("指定的充值卡已经被使用！");

            return (ulong)card["id"];
        }

        /// <summary>
        /// 通过账套信息创建对账套数据库的操作类
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <returns></returns>
        private DbHelper CreateProfileDbHelper(IHashObject profileInfo)
        {
            // The server and database columns come from GetProfileInfo's query, and the port comes
            // from the server table.
            string connectionString = string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                      profileInfo["hostaddress"], profileInfo["username"], profileInfo["password"], profileInfo["databasename"], profileInfo["port"]);            // 连接字符串.
            return new DbHelper(connectionString);
        }

        private IHashObject GetUserInfo(DbHelper dbHelper_profile, ulong profileId, ulong etypeid)
        {
            dbHelper_profile.AddParameter("@etypeid", etypeid);
            dbHelper_profile.AddParameter("@profileid", profileId);
            // Only non-deleted login users match. The profile id is written into the returned row
            // so that DoCharge receives both etypeid and profileid.
            IHashObject userInfo = dbHelper_profile.SelectFirstRow("select etypeid, type, expiredate, sysid from loginuser where etypeid=@etypeid and profileid=@profileid and deleted=0");
            if (userInfo == null) throw new Exception("用户不存在！");

            userInfo["profileid"] = profileId;
            return userInfo;
        }

        /// <summary>
        /// 充值的主要操作函数
        /// 目前不支持充值卡充值，调用时总是抛出异常。
        /// </summary>
        /// <param name="dbHelper_profile">充值账套的操作对象</param>
        /// <param name="userInfo">用户信息，至少包括etypeid, profileid</param>
        /// <param name="cardno">充值卡Id</param>
        /// <returns></returns>
        private DateTime DoCharge(DbHelper dbHelper_profile, IHashObject userInfo, string cardno)
        {
            throw new Exception("管家婆在线进销存不支持充值卡充值！");
        }

        /// <summary>
        /// 获取制定的充值卡类型对应的充值月份
        /// </summary>
        /// <param name="cardno">充值卡卡号</param>
        /// <returns>充值卡卡号所对应的月份</returns>
        private int GetChargeMonths(string cardno)
        {
            Config config = ConfigManager.SysConfig;
            CardTypes cts = config.Sections["cardTypes"].GetObject<CardTypes>();
            foreach (CardType ct in cts.Types)
            {
                // Types are tried in configured order and the first matching prefix wins. If
                // prefixes A and AB are listed in that order, card AB123 gets A's months.
                if (cardno.StartsWith(ct.Prefix)) return ct.Months;
            }
            throw new Exception(string.Format("不能识别的充值卡卡号：{0}！", cardno));
        }
               
        /// <summary>
        /// 首先调用此函数更新master表内的充值信息，
        /// 这一步使得充值卡不能被重复使用，并且记载充值账套的信息。
        /// </summary>
        /// <param name="cardno">充值卡卡号</param>
        /// <param name="cardpass">充值卡密码</param>
        private void ChargeMaster(ulong profileid, ulong etypeid, string cardno, string cardpass)
        {
            // Passing 0 as the company id tells the five-argument overload to look the company up
            // from the profile.
            this.ChargeMaster(0, profileid, etypeid, cardno, cardpass);
        }

        private void ChargeMaster(ulong companyid, ulong profileid, ulong etypeid, string cardno, string cardpass)
        {
            ulong cardid = this.CheckCard(cardno, cardpass);                                // 检查充值卡是否可用，并取得该充值卡的ID

            // A company id of 0 means unknown, so it is read from the master profile table and
            // cast to ulong.
            if (companyid == 0) {
                // 获取公司ID.
                dbHelper_master.AddParameter("@profileid", profileid);
                companyid = (ulong)dbHelper_master.ExecuteScalerSQL("select companyid from profile where id=@profileid");
            }

            HashObject data = new HashObject();
            data["id"] = cardid;
            data["chargetime"] = DateTime.Now;
            data["chargecompanyid"] = companyid;
            data["chargeetypeid"] = etypeid;
            data["chargeprofileid"] = profileid;
            // Writes the charge time and the charging company, profile and employee onto the card
            // row. A non-null chargetime is what CheckCard later rejects as already used.
            dbHelper_master.Update("card", new string[] { "id", "chargetime", "chargecompanyid", "chargeprofileid", "chargeetypeid" }, data);
        }

        private DbHelper CreateProfileDbHelper(ulong profileId)
        {
            dbHelper_master.AddParameter("@profileid", profileId);
            // Uses the same connection string format as the IHashObject overload, but finds the
            // server row through the profile's serverid.
            IHashObject profileInfo = dbHelper_master.SelectFirstRow("select s.*,p.databasename from server s join profile p on s.id=p.serverid where p.id=@profileid");
            return new DbHelper(string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                profileInfo["hostaddress"], profileInfo["username"], profileInfo["password"], profileInfo["databasename"], profileInfo["port"]));
        }

        /// <summary>
        /// 检测已存在的用户是否正式注册用户
        /// </summary>
        /// <param name="dbHelper_profile"></param>
        /// <param name="profileId"></param>
        /// <returns></returns>
        private bool IsFormal(DbHelper dbHelper_profile, ulong profileId)
        {
            dbHelper_profile.AddParameter("@profileid", profileId);
            // Takes the highest type among the profile's live users, so one formal user makes the
            // whole profile formal. With no live users, max is NULL and the conversion throws.
            DataRow row = dbHelper_profile.ExecuteSingleRowSQL("select max(type) as type from loginuser where profileid=@profileid and deleted=0");

            return Convert.ToInt32(row["type"]) == 1;
        }

        private IHashObject GetUserInfo(DbHelper dbHelper_profile, ulong companyid, ulong profileid, string username, string password)
        {
            dbHelper_profile.AddParameter("@profileid", profileid);
            dbHelper_profile.AddParameter("@name", username);
            // The user is found by employee fullname. If several employees share that name, only
            // the first row returned is used.
            IHashObject userInfo = dbHelper_profile.SelectFirstRow(@"select u.etypeid,u.password,u.expiredate,u.type,u.sysid 
                        from employee e 
                             join loginuser u on e.id = u.etypeid 
                        where 
                             u.deleted=0 and e.fullname=@name and e.profileid=@profileid");
            if (userInfo == null) throw new Exception(string.Format("找不到用户【{0}】", username));
            // The stored password is compared, as an exact string, against StringUtils.MD5 of the
            // given password.
            if (StringUtils.MD5(password) != (string)userInfo["password"]) throw new Exception("密码不正确！");

            userInfo["companyid"] = companyid;
            userInfo["profileid"] = profileid;
            return userInfo;
        }

        private IHashObject GetProfileInfo(string companyname)
        {
            dbHelper_master.AddParameter("@corpname", companyname);
            // The company is matched by exact name, and a null scalar means no such company
            // exists.
            object companyid = dbHelper_master.ExecuteScalerSQL("select id from company where name=@corpname");
            if (companyid == null) throw new Exception(string.Format("找不到【{0}】公司！", companyname));

            dbHelper_master.AddParameter("@companyid", companyid);
            // Picks one profile whose endDate is null, with no ordering. It left-joins the
            // profile's server to get host, credentials and port.
            IHashObject profileInfo = dbHelper_master.SelectFirstRow(@"select profile.id as profileid,databasename,hostaddress,username,password,server.port 
                  from profile 
                  left join server on serverid=server.id 
                  where companyid=@companyid and endDate is null
                  limit 1");
            if (profileInfo == null) throw new Exception(string.Format("找不到公司账套！", companyname));

            // companyid is added so that Charge can pass it on to GetUserInfo.
            profileInfo["companyid"] = companyid;
            return profileInfo;
        }
    }

    /// <summary>
    /// 充值卡类型列表
    /// </summary>
    public class CardTypes
    {
        /// <summary>
        /// Filled from the cardTypes config section by GetChargeMonths. The array order decides
        /// which prefix is matched first.
        /// </summary>
        private CardType[] types;
        public CardType[] Types
        {
            get
            {
                return types;
            }
            set
            {
                types = value;
            }
        }
    }
}
