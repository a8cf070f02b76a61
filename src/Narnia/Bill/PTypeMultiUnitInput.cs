/*
 * Splits a quantity entered in one unit across all of a product's units. The request supplies the
 * product id, a unit rate and a quantity, and the page converts the quantity to base units. It
 * loads the product's base unit plus its extra unit rows, then fills each unit's qty from the
 * largest rate down. The resulting table and the incoming rate go into Context.
 */
using System;

using Carpa.Web.Script;

namespace Narnia.Bill
{
	/// <summary>
	/// 单据中填货的多单位录入
	/// </summary>
	[NeedLogin]
	public class PTypeMultiUnitInput : Page
	{
		public override void Initialize()
		{
			base.Initialize();
            ulong ptypeid = DbHelper.ParseCuid(Request["PTypeId"]);
            int ucode = Convert.ToInt32(Request["UCode"]);
            decimal urate = Convert.ToDecimal(Request["URate"]);
            decimal qty = Convert.ToDecimal(Request["Qty"]);

            Context["dataSource"]=BuildData(ptypeid, ucode, urate,qty);
			Context["urate"]=urate;
		}

        private System.Data.DataTable BuildData(ulong ptypeid, int ucode, decimal urate, decimal qty)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
				dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
				dbHelper.AddParameter("ptypeid",ptypeid);

                // The first row is the base unit from ptype, with ucode 1 and rate 1. The union
                // appends each unitprice row. Every qty starts at 0 and is filled in by
                // ParseQtyToUnits.
                System.Data.DataTable dt = dbHelper.ExecuteSQL(@"select 1 ucode,unit1 as uname, 1 as urate, 0.0000 as qty from ptype where id=@ptypeid and profileid=@profileid
                      union all
                      select ucode,uname,urate, 0.0000 as qty from unitprice where ptypeid=@ptypeid and profileid=@profileid order by ucode");
                ParseQtyToUnits(dt, ucode, urate, qty);
                return dt;
            }
        }
        private void ParseQtyToUnits(System.Data.DataTable units, int fUCode, decimal fURate, decimal fQty)
        {
            // The quantity is converted to base units; for example, 2.5 of a unit with rate 12
            // gives 30.
            decimal leftValue = fQty * fURate; //解析的值

            System.Data.DataView dv = new System.Data.DataView(units);
            // Larger units are filled first so they take whole counts, and the smallest rate,
            // sorted last, takes what remains. Equal rates are ordered by ucode descending.
            dv.Sort = "urate desc, ucode desc";

            int i = 0;
            foreach (System.Data.DataRowView dr in dv)
            {
                i++;

                decimal lastQty=Convert.ToDecimal(dr["urate"]);
                decimal itemValue = 0;

                // The view has no filter, so i reaching Rows.Count marks the last, smallest-rate
                // row. Every other row takes only whole units. Tracing 30 with rates 12 and 1: the
                // first row takes floor(30/12)=2, leaving 6, and the last row takes 6*1=6.
                if (i == units.Rows.Count)
                    itemValue = leftValue * lastQty;
                else
                    itemValue = Math.Floor(leftValue / lastQty);
                
                // On the last row this subtracts leftValue*rate*rate, so the remainder reaches
                // zero only when the smallest rate is 1 or nothing was left.
                leftValue -= itemValue * lastQty;
                
                dr["qty"] = itemValue;
                // Units that receive no quantity are stored as DBNull rather than 0.
                if ((decimal)dr["qty"] == 0)
                    dr["qty"] = DBNull.Value;              
            }

			// Any remainder left after the last row raises the inaccurate-parse error.
			AppUtils.CheckError(leftValue != 0, "解析数量不精确!");
        }
    }
}
