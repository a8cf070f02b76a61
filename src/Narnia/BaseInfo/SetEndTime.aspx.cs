/*
 * Changes the expiry date of one login account and balances the change against the administrator
 * account (sysid 1) of the same profile. Initialize passes the account name, id and current expiry
 * to the page and rejects the T5 product. Save parses the new date and reads three dates: the
 * account's own expiry, the latest expiry among non-administrator accounts, and the
 * administrator's expiry. It then shifts the administrator's date by the days gained or given
 * back. Finally it writes both loginuser rows and the company's invalidateDate in the master
 * database.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.BaseInfo {
    public class SetEndTime : Page {
        public override void Initialize() {
            base.Initialize();

            // 传递业务往来名称、业务往来编码、到期日期
            Context["fullname"] = Request["fullname"];
            Context["etypeid"] = Request["etypeid"];
            Context["expiredate"] = Request["expiredate"];

            // The T5 check runs after the context is filled, so the exception aborts page setup
            // whatever values were set.
            if (ProductController.Product == Product.T5) {
                throw new Exception("T5不支持到期日期调整");
            }
        }


        [WebMethod]
        public IHashObject Save(IHashObject h) {
            HashObject result = new HashObject();
            result["success"] = true;
            result["msg"] = "保存成功";
            //日期格式快捷转换
            DateTime dtNow = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
            DateTime dtForm = DateTime.Parse(h["expiredate"].ToString());

            //解析表单提交的json数据
            ulong etypeid = UInt64.Parse(h["etypeid"].ToString());

            // A date before today is refused before any database work.
            if (dtForm < dtNow) {
                result["msg"] = "到期时间不能设置为比当前时间小";
                result["success"] = false;
                return result;
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper()) {
                // Returns one row for the chosen account: its expiry (null becomes year 1), the
                // latest expiry of all non-administrator accounts in the profile, the
                // administrator's expiry, and the server time.
                string querysql = @"SELECT 
etypeid,
ifnull(expiredate,Date('0001-01-01 00:00:00')) expiredate, 
(SELECT ifnull(MAX(expiredate),Date('0001-01-01 00:00:00')) max_expiredate FROM loginuser WHERE profileid=@profileid AND deleted=0 AND Sysid<>1) max_expiredate,
(SELECT expiredate FROM loginuser WHERE profileid=@profileid AND sysid=1 AND deleted=0 LIMIT 1  ) root_expiredate,now() now
FROM loginuser WHERE etypeid=@etypeid AND profileid=@profileid AND deleted=0";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@etypeid", etypeid);

                DataRow dr = dbHelper.ExecuteFirstRowSQL(querysql);
                IHashObject destinfo = DbHelper.DataRowToObject(dr);

                DateTime l_expireDate = (DateTime)destinfo["expiredate"];//本账户到期时间
                DateTime l_maxExpireDate = (DateTime)destinfo["max_expiredate"];//当前账本下其他账号到期时间
                DateTime l_rootExpireDate = (DateTime)destinfo["root_expiredate"];//管理员账户到期时间
                // Extending takes days from the administrator. Example: today is the 10th, own
                // expiry the 15th and the new date the 20th, so 5 days are taken. If own expiry
                // has already passed, the span counts from yesterday (the 9th), so the 20th takes
                // 11 days.
                if (dtForm > l_expireDate) {//设置时间比原来到期时间大,调整管理账户
                    if (dtForm >= dtNow) {//客户所设置的时间大于或等于当前时间
                        TimeSpan span = (l_expireDate >= dtNow ? dtForm - l_expireDate : dtForm - dtNow.AddDays(-1));//本账户到期时间小于当前时间，但客户设置的日期大于到期时间
                        l_rootExpireDate -= span;
                        // The bar becomes the new date only when it goes past the latest expiry
                        // among the non-administrator accounts.
                        l_maxExpireDate = (dtForm > l_maxExpireDate ? dtForm : l_maxExpireDate);//当客户调整时间超过账本下的其他账户则调整
                        // The administrator's reduced date must still cover that bar; otherwise
                        // the save stops with nothing written.
                        if (l_rootExpireDate < l_maxExpireDate) {
                            result["success"] = false;
                            result["msg"] = "错误：账户使用期限不足，请立即购买！";
                            return result;
                        }
                    } else {
                        result["success"] = false;
                        result["msg"] = "错误：到期日期必须大于当前日期！";
                        return result;
                    }
                } else {
                    // Shortening gives days back to the administrator. Example: expiry the 20th
                    // and new date the 12th adds 8 days. An account whose expiry is before today
                    // has nothing to give back and is refused.
                    if (l_expireDate >= dtNow) {//本账户到期时间大于当前时间时往回调到期时间
                        //只保留日期部分
                        TimeSpan span = (dtForm < dtNow ? l_expireDate - dtNow.AddDays(-1) : l_expireDate - dtForm);
                        l_rootExpireDate += span;
                    } else {
                        result["success"] = false;
                        result["msg"] = "错误：对已经过期或当天过期的账户设置无效！";
                        return result;
                    }
                }

                // Both loginuser updates run in this transaction. The company row is updated over
                // a separate master connection before the commit.
                dbHelper.BeginTransaction();
                try {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@etypeid", etypeid);
                    dbHelper.AddParameter("@expiredate", dtForm);
                    dbHelper.AddParameter("@root_expiredate", l_rootExpireDate);
                    string sql = @"update loginuser set expiredate = @expiredate where etypeid=@etypeid and profileid=@profileid;
                                              update loginuser set expiredate = @root_expiredate where profileid=@profileid and sysid=1 and deleted=0";
                    dbHelper.ExecuteNonQuerySQL(sql);

                    using (DbHelper mdbHelper = new DbHelper(AppUtils.MasterConnectionString)) {
                        mdbHelper.AddParameter("@d", l_rootExpireDate);
                        mdbHelper.AddParameter("@id", AppUtils.GetCompanyId());
                        mdbHelper.ExecuteNonQuerySQL("update company SET invalidateDate = @d WHERE id=@id");
                    }

                    dbHelper.CommitTransaction();
                    // The new administrator expiry is returned as a Chinese-formatted date for
                    // display.
                    result["root"] = l_rootExpireDate.ToString("yyyy年MM月dd日");
                } catch {
                    dbHelper.RollbackTransaction();
                }
            }
            return result;
        }
    }
}
