/*
 * Serves the opening-period lend/borrow page. Initialize reads mode from the request and gives the
 * client a caption, an edit flag and a pager source. The web methods delete or save lendborrow00
 * rows and patch rows in the pager cache. deleteLend and SaveLendBorrow throw before touching the
 * database once AppUtils.Iniover() is true, the same value that sets canModifyIni to false.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniLendBorrow : DbPage
    {
        #region Overrides of Page

        public override void Initialize()
        {
            string mode = Request["mode"];
            // A mode other than Lend or Borrow leaves caption unset, but the raw mode still
            // reaches the data source, and the data source then filters by the Borrow ktypeid.
            if (mode == "Lend") Context["caption"] = "借出商品";
            else if (mode == "Borrow") Context["caption"] = "借入商品";
            Context["mode"] = mode;
            Context["canModifyIni"] = !AppUtils.Iniover();
            Context["datasource"] = new IniLendBorrowPagerSource(AppUtils.ConnectionString, mode);
            base.Initialize();
        }

        #endregion

        #region web service methods

        [WebMethod]
        public void deleteLend(ulong id)
        {
            if (AppUtils.Iniover())
                throw new Exception("已经开账，不能再修改期初！");

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.Delete("lendborrow00", "id", id);
            }
        }

        [WebMethod]
        public void RemoveCache(string pagerId, ulong id)
        {
            DeleteRowInPagerDataSourceCache(pagerId, "id", id);
        }

        [WebMethod]
        public void ModifyCache(string pagerId, HashObject data)
        {
            ModifyRowInPagerDataSourceCache(pagerId, "id", data);
        }

        [WebMethod]
        public void SaveLendBorrow(HashObject hashTable, string mode)
        {
            if (AppUtils.Iniover())
                throw new Exception("已经开账，不能再修改期初！");
            string[] fieldNames = new[]{"id", 
                                        "btypeid", "ptypeid", 
                                        "qty", "total",
                                        "ktypeid", "price", 
                                        "profileid" };

            // total is recomputed from qty times price, replacing whatever total the client sent.
            // For example, qty 3 and price 2.5 give 7.5. A missing or non-numeric qty or price
            // throws here, before anything is written.
            hashTable["total"] = double.Parse(hashTable["qty"].ToString()) * double.Parse(hashTable["price"].ToString());
            // Uses the same mode-to-ktypeid mapping as IniLendBorrowHelper.Query, so a saved row
            // is listed under the mode that saved it.
            if (mode == "Lend")
                hashTable["ktypeid"] = "9999999999";
            else
                hashTable["ktypeid"] = "9999999998";
            hashTable["profileid"] = AppUtils.GetProfileId();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Bill.BillUtils.CheckBType(dbHelper, DbHelper.ParseCuid(hashTable["btypeid"]), (string)hashTable["bfullname"]);
                Bill.BillUtils.CheckPType(dbHelper, DbHelper.ParseCuid(hashTable["ptypeid"]), (string)hashTable["pfullname"]);
                // An id of 0 marks a new row, which gets a fresh cuid and is inserted. Any other
                // id updates the existing row with the same eight fields.
                if (ulong.Parse(hashTable["id"].ToString()) == 0)
                {
                    hashTable["id"] = DbHelper.NewCuid();
                    dbHelper.Insert("lendborrow00", fieldNames, hashTable);
                }
                else
                {
                    dbHelper.Update("lendborrow00", fieldNames, hashTable);
                }
            }
        }
        #endregion
    }
}
