/*
 * Extends a company's paid service period after an order. Charge looks up the company's open
 * profile and its server in the master database, opens a connection to that profile database
 * inside a transaction, and hands the first order line to DoCharge. Depending on whether the
 * product supports EShopOp, DoCharge moves either the company's invalidate date in the master
 * database or the system administrator's expiry date in the profile database forward by the
 * ordered quantity in years. The new date is returned to the caller, and any exception rolls the
 * profile transaction back and is rethrown.
 */
using System;
using Carpa.Controls;
using Carpa.Web;
using Carpa.Web.Script;
using System.Collections.Generic;
using NarniaUtils;

namespace Narnia.ExternalPortal
{
    public class DirectChargeHelper
    {

        /// <summary>
        /// Returns the new expiry date. For an empty list nothing is charged, the empty transaction
        /// is committed and DateTime.MinValue is returned.
        /// </summary>
        public DateTime Charge(UInt64 companyId, List<OrderItem> list, string version)
        {
            DateTime newDate = DateTime.MinValue;

            IHashObject profile = GetProfileInfo(companyId);

            using (DbHelper dbHelper_profile = CreateDbHelper(profile))
            {
                // The transaction covers only work done through dbHelper_profile; the
                // master-database update in DoCharge runs on its own connection.
                dbHelper_profile.BeginTransaction();
                try
                {
                    // Only the first order line is used: the break ends the loop after one
                    // DoCharge call, so later lines in the list have no effect.
                    foreach (OrderItem item in list)
                    {
                        // DoCharge reads only profileid and realqty from this dictionary; realqty
                        // is the number of years to add.
                        IDictionary<string, object> dictionary = new Dictionary<string, object>();
                        dictionary["profileid"] = profile["profileid"];
                        dictionary["etypeid"] = item.UserId;
                        dictionary["realqty"] = item.Qty;
                        item.Unitage = 1;

                        newDate = DoCharge(dbHelper_profile, dictionary, companyId, version);

                        break;
                    }

                    dbHelper_profile.CommitTransaction();
                }
                catch
                {
                    // Rolling back before rethrowing leaves the profile database unchanged when
                    // DoCharge fails, and the original exception reaches the caller.
                    dbHelper_profile.RollbackTransaction();

                    throw;
                }
            }

            return newDate;
        }
        /// <summary>
        /// 获取已存在用户信息
        /// </summary>
        private IHashObject GetUserInfo(DbHelper dbHelper_profile, UInt64 profileId, UInt64 etypeid)
        {
            dbHelper_profile.AddParameter("@etypeid", etypeid);
            dbHelper_profile.AddParameter("@profileid", profileId);
            //获得用户类型（账套管理员和会计主管类型为0、其他用户类型为1）及过期日期
            IHashObject obj = dbHelper_profile.SelectFirstRow(
                @"select etypeid, type, expiredate, sysid from loginuser where etypeid=@etypeid and profileid=@profileid and deleted=0");
            if (obj == null)
                throw new Exception("用户不存在！");
            obj["profileid"] = profileId;
            return obj;
        }
        /// <summary>
        /// 获取系统管理员用户信息
        /// </summary>
        private IHashObject GetSysUserInfo(DbHelper dbHelper_profile, UInt64 profileId)
        {
            dbHelper_profile.AddParameter("@profileid", profileId);
            //获得用户类型（账套管理员和会计主管类型为0、其他用户类型为1）及过期日期
            IHashObject obj = dbHelper_profile.SelectFirstRow(
                @"select etypeid, type, expiredate, sysid,profileid from loginuser where sysid=1 and profileid=@profileid and deleted=0");
            if (obj == null)
                throw new Exception("用户不存在！");
            obj["profileid"] = profileId;
            return obj;
        }

        /// <summary>
        /// Computes the new expiry as the later of the stored expiry and today, plus realqty years,
        /// so unused time is kept and a lapsed account restarts from today. For example, an expiry
        /// 30 days ahead with realqty 1 ends one year and 30 days from today, while an expired one
        /// with realqty 2 ends two years from today. A missing stored date counts as yesterday and
        /// is lifted to today.
        /// </summary>
        private DateTime DoCharge(DbHelper dbHelper_profile, IDictionary<string, object> item, UInt64 Companyid,string version)
        {
            DateTime newDate = DateTime.Today.AddDays(-1);
            int realqty = Convert.ToInt32(item["realqty"]);
            // With EShopOp support the date lives on the company row in the master database;
            // otherwise it lives on the profile's system administrator login user.
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                using (DbHelper dbHelper_master = AppUtils.CreateMasterDbHelper())
                {

                    IHashObject obj = GetCompanyInfo(Companyid, dbHelper_master);
                    newDate = obj["invalidatedate"] != null ? (DateTime)obj["invalidatedate"] : DateTime.Now.Date.AddDays(-1);

                    DateTime currentDate = DateTime.Today;
                    if (newDate < currentDate) newDate = currentDate;

                    newDate = newDate.AddYears(realqty);

                    // The update below writes versionno, eshopcount and usercount from obj after
                    // this call. GetCompanyInfo selects only id and invalidatedate, so whatever
                    // this call places in obj under those keys is what gets stored.
                    ProductService.SetEshopUserCount(obj, version);

                    dbHelper_master.AddParameter("@id", Companyid);
                    dbHelper_master.AddParameter("@versionno", obj["versionno"]);
                    dbHelper_master.AddParameter("@eshopcount", obj["eshopcount"]);
                    dbHelper_master.AddParameter("@usercount", obj["usercount"]);
                    dbHelper_master.AddParameter("@invalidatedate", newDate);
                    dbHelper_master.ExecuteNonQuerySQL(@"update company set versionno=@versionno, invalidateDate=@invalidatedate,
                            eshopcount=@eshopcount,usercount=@usercount where id=@id");

                }
            }
            else
            {
                IHashObject loginuser = GetSysUserInfo(dbHelper_profile, DbHelper.ParseCuid(item["profileid"]));

                // These are unboxing casts, so profileid and etypeid must be held as UInt64
                // exactly; profileid was set that way by GetSysUserInfo, and any other stored type
                // throws InvalidCastException.
                UInt64 profileId = (UInt64)loginuser["profileid"];
                UInt64 etypeid = (UInt64)loginuser["etypeid"];
                newDate = loginuser["expiredate"] != null ? (DateTime)loginuser["expiredate"] : DateTime.Now.Date.AddDays(-1);
                int usertype = Convert.ToInt32(loginuser["type"]);

                DateTime currentDate = DateTime.Today;
                if (newDate < currentDate) newDate = currentDate;

                newDate = newDate.AddYears(realqty);

                dbHelper_profile.AddParameter("@etypeid", etypeid);
                dbHelper_profile.AddParameter("@profileid", profileId);
                dbHelper_profile.AddParameter("@expiredate", newDate);
                // Besides the new expiry date, the user's type is also set to 1.
                dbHelper_profile.ExecuteNonQuerySQL(@"update loginuser set type=1, expiredate=@expiredate where etypeid=@etypeid and profileid=@profileid");
            }
            return newDate;
        }


        /// <summary>
        /// Reads the company row by id through the master connection passed in; only id and
        /// invalidatedate are selected.
        /// </summary>
        private IHashObject GetCompanyInfo(UInt64 Companyid, DbHelper dbHelper)
        {
            dbHelper.AddParameter("@id", Companyid);
            IHashObject company = dbHelper.SelectFirstRow(
                @"select id,invalidatedate from company where id=@id");

            return company;
        }
        /// <summary>
        /// 创建公司表对应的DbHelper
        /// </summary>
        /// <param name="profileId">账套ID</param>
        /// <returns>创建公司表对应的DbHelper</returns>
        private DbHelper CreateProfileDbHelper(UInt64 profileId)
        {
            using (DbHelper dbHelper_master = AppUtils.CreateMasterDbHelper())
            {
                dbHelper_master.AddParameter("@profileid", profileId);
                IHashObject obj = dbHelper_master.SelectFirstRow(@"select s.*,p.databasename from server s join profile p on s.id=p.serverid where p.id=@profileid");
                return new DbHelper(string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                    obj["hostaddress"], obj["username"], obj["password"], obj["databasename"], obj["port"]));
            }
        }

        /// <summary>
        /// Picks one profile of the company whose enddate is null, together with its server's
        /// connection settings; with several such profiles, limit 1 takes whichever row the
        /// database returns first. It throws when the company has none, which aborts Charge before
        /// any connection or transaction opens.
        /// </summary>
        private IHashObject GetProfileInfo(UInt64 companyId)
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.AddParameter("@companyid", companyId);
                IHashObject profile = dbHelper.SelectFirstRow(
                        @"select profile.id as profileid,databasename,hostaddress,username,password,port from
                     profile left join server on serverid=server.id where companyid=@companyid and enddate is null
                     limit 1");

                if (profile == null)
                    throw new Exception("找不到公司账套！");

                profile["companyid"] = companyId;
                return profile;
            }
        }

        /// <summary>
        /// Builds a new connection from the server fields of the GetProfileInfo row. The caller
        /// owns the returned DbHelper and must dispose it, as Charge does with its using block.
        /// </summary>
        private DbHelper CreateDbHelper(IHashObject profile)
        {
            return new DbHelper(string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                profile["hostaddress"], profile["username"], profile["password"], profile["databasename"], profile["port"]));
        }
    }
}
