/*
 * Loads the opening lend/borrow rows for the current profile, joined with their btype and ptype
 * names, through the DbHelper it was given. The mode decides which of two fixed ktypeid values
 * filters the rows.
 */
using System.Data;
using Carpa.Web.Script;

public class IniLendBorrowHelper
{
    private DbHelper dbHelper;

    public IniLendBorrowHelper(DbHelper dbHelper)
    {
        this.dbHelper = dbHelper;
    }

    public DataTable Query(IniLendBorrowParams queryParams)
    {
        string ktypeid = "";
        // Only the exact string "Lend" selects the first ktypeid. "Borrow", null or any other
        // value falls through to the second.
        if (queryParams.mode == "Lend")
            ktypeid = "9999999999";
        else
            ktypeid ="9999999998";
        string strSql = "select l.id,b.id btypeid,b.fullname bfullname,\r\n                                  p.id ptypeid,p.fullname pfullname,l.qty,l.price,l.total\r\n                           from lendborrow00 l,btype b,ptype p \r\n                           where l.btypeid = b.id and l.ptypeid = p.id \r\n                           and l.profileid = @profileid and ktypeid =@ktypeid";
        dbHelper.AddParameter("@profileid", Narnia.AppUtils.GetProfileId());
        dbHelper.AddParameter("@ktypeid", ktypeid);
        return dbHelper.ExecuteSQL(strSql);
    }
}
