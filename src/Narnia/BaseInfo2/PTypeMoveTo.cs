/*
 * Serves web calls that move product-type records under a chosen parent or up to the top level.
 * Each item gets its own database transaction, so one failure does not undo the others. Both web
 * methods read an "items" array of hash objects that carry "id" and pass each id to
 * PTypeMoveToHelper. Items that fail are collected, each with its error message, under "err_list".
 * The returned object is whatever the helper gave for the last item that succeeded; when no item
 * succeeded, the last caught exception is thrown instead.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.MVC;
using Carpa.Web.Script;
using Narnia.AssistFunction;
using Narnia.Core2;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypeMoveTo : Page
    {
        public override void Initialize()
        {
            // Opening the page needs only ViewOrExecute on the product base-info limit. The
            // ModifyOrDelete power is not enforced here; it is looked up and stored in Context
            // under canModifyOrDelete.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            base.Initialize();
        }

        [WebMethod]
        public IHashObject MoveTotarget(HashObject ids, ulong parId, string parTypeId)
        {
            // Moving changes data, so the stronger ModifyOrDelete power is checked before any item
            // is touched.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            object[] goods = (object[])ids["items"];
            IHashObject retdata = null;
            HashObjectList errdata = new HashObjectList();
            Exception error = null;
            foreach (object good in goods)
            {
                // A new DbHelper is created for each item, so each move has its own connection and
                // transaction. Rolling back one item leaves earlier commits in place.
                using (var dbHelper = AppUtils.CreateDbHelper())
                {
                    dbHelper.BeginTransaction();
                    try
                    {
                        var moveToHelper = new PTypeMoveToHelper(dbHelper);
                        // retdata is overwritten on every success. With items A (succeeds), B
                        // (fails) and C (succeeds), the result is C's data, with B in err_list.
                        retdata = moveToHelper.MoveTotarget(ulong.Parse((((HashObject)good)["id"]).ToString()), parId, parTypeId);
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        (good as HashObject).Add("msg", ex.Message);
                        errdata.Add((HashObject)good);
                        error = ex;
                    }
                }
            }
            // A null retdata means no item succeeded, so the last exception is thrown instead of a
            // partial result being returned.
            if (retdata == null)
            {
                throw error;
            }
            else
                retdata.Add("err_list", errdata);
            return retdata;
        }

        [WebMethod]
        public IHashObject MoveToTop(HashObject ids)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            object[] goods = (object[])ids["items"];
            IHashObject retdata = null;
            HashObjectList errdata = new HashObjectList();
            Exception error =null;
            // Unlike MoveTotarget, all items share one DbHelper, with a transaction begun and
            // ended for each item inside it.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                foreach (object good in goods)
                {
                    dbHelper.BeginTransaction();
                    try
                    {
                        var moveToHelper = new PTypeMoveToHelper(dbHelper);
                        retdata = moveToHelper.MoveToTop(ulong.Parse((((HashObject)good)["id"]).ToString()));
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        dbHelper.RollbackTransaction();
                        (good as HashObject).Add("msg", ex.Message);
                        errdata.Add((HashObject)good);
                        error = ex;
                    }
                }
            }
            if (retdata == null)
            {
                throw error;
            }
            else
                retdata.Add("err_list", errdata);
            return retdata;
        }
    }
}
