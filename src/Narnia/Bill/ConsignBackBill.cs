/*
 * Handles the consignment return bill page and its posting. The page checks view rights, then
 * either builds a new bill (after an input-rights check) or loads an existing one in Modify or the
 * requested mode, and publishes user settings to the client. The helper's DoSave fills in the
 * commission cost for each detail and posts stock in. It then rewrites each detail as a negated
 * row in dlyother, records commission stock-out per item and property, and posts the cost to two
 * accounts. DoRedword reverses those commission and dlyother effects for a red-word bill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
	[NeedLogin]
	public class ConsignBackBill : GoodsBill
	{
		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.ConsignBackBill, LimitAction.View);

			string mode = Request.QueryString["Mode"];
			ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);

			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				IGoodsBillHelper helper = CreateBillHelper(dbHelper);
				IHashObject bill;
				// A zero vchcode means no Vchcode was passed, so a new bill is created and any
				// requested Mode is ignored.
				if (vchcode == 0)
				{
					UserLimitPower.CheckLoginUserPower(LimitName.ConsignBackBill, LimitAction.Input);
					bill = helper.New();
					Context["bill"] = bill;
					mode = "New";
				}
				else
				{
					if (string.IsNullOrEmpty(mode))
					{
						mode = "Modify";
					}
					bill = helper.Load(vchcode);
					// Only read-only views pass the cost columns through FormatCostPrice.
					if (mode == "Read")
						AppUtils.FormatCostPrice((IHashObjectList)bill["details"], "costprice", "costtotal", "dpprice", "dptotal");
					Context["bill"] = bill;
				}
				//是否查看现价
				Context["readPreprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadPrePriceWhenSale);

				Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);

				Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);

				Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBackBill, LimitAction.Print);
			}

			Context["mode"] = mode;

			Context["Op_IsShowDept"] = ProductController.SupportOp( ProductOp.DepartmentInfo);
		}

		protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
		{
			return new ConsignBackBillHelper(dbHelper);
		}
	}

	public class ConsignBackBillHelper : GoodsBillHelper
	{
		public ConsignBackBillHelper(DbHelper dbHelper)
			: base(dbHelper, 30)
		{ }

		protected override IHashObject DoLoad(ulong vchcode)
		{
			return BillUtils.LoadConsignBill(dbHelper, vchcode);
		}

		protected override GoodsStocksPoster DoCreateStockPoster()
		{
			return new GoodsStocksPoster(dbHelper, "dlyother_consign", GoodsStocksBillType.StockIn, false);
		}

		/// <summary>
		/// The post-rights check comes first, so a user without that right gets no writes.
		/// </summary>
		protected override void DoSave(IHashObject bill)
		{
			UserLimitPower.CheckLoginUserPower(LimitName.ConsignBackBill, LimitAction.Post);

			BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);
			foreach (IDictionary<string, object> item in (IList)bill["details"])
			{
				BillUtils.FillDetailInfo(bill, item);
				//本次成本
				//查询商品本次成本
				IHashObject costInfo = BillUtils.LoadCommissionCostPrice(dbHelper,
					Convert.ToUInt64(item["ptypeid"]), Convert.ToUInt64(item["btypeid"]),
					Convert.ToDecimal(item["qty"]));
				// Each detail's cost comes from the commission cost lookup for its product, unit
				// and quantity, and the flag tells the stock poster to use that input cost rather
				// than work one out.
				item["needinputcostprice"] = true;
				item["inputcostprice"] = costInfo["costprice"];
				item["inputcosttotal"] = costInfo["costtotal"];
			}

			// The stock posting returns the total cost, which ModifyAccount later moves between
			// accounts.
			decimal costTotal_all = DoCreateStockPoster().Post(bill);

			//写单据格式[红单日写了一次]
			CommissionPoster commissionPoster = new CommissionPoster(dbHelper);
			// This pass runs after stock posting, so the negated values below do not affect the
			// stock already posted.
			foreach (IDictionary<string, object> detail in (IList)bill["details"])
			{
				detail["costtotal"] = detail["inputcosttotal"];
				detail["costprice"] = detail["inputcostprice"];
				// The old dlyorder is dropped before WriteDly, and the next line reads dlyorder
				// from the detail again for the property rows.
				detail.Remove("dlyorder");
				detail["ktypeid"] = "2";
				// The quantity, cost and total are stored negated in dlyother. For example, qty 5
				// is stored as -5, and StockOut then receives 5 again through the second negation.
				detail["qty"] = -Convert.ToDecimal(detail["qty"]);
				detail["costtotal"] = -Convert.ToDecimal(detail["inputcosttotal"]);
				detail["total"] = -Convert.ToDecimal(detail["total"]);

				BillUtils.WriteDly(dbHelper, detail, "dlyother");
				BillUtils.WriteDlyDetails(dbHelper, (ulong)detail["dlyorder"], (IHashObjectList)detail["propdetails"], true, "dlyother");

				//写委托商品数量
				ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
				ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");

				commissionPoster.StockOut(1, ptypeid, btypeid, -AppUtils.FetchValue<decimal>(detail, "qty"),
					-AppUtils.FetchValue<decimal>(detail, "costtotal"), -AppUtils.FetchValue<decimal>(detail, "total"),
					(string)detail["ptypecode"], (string)detail["pfullname"]);
				// Each property breakdown of the line gets its own commission stock-out, with the
				// same product and unit and its own quantity.
				foreach (IHashObject propdetail in (IList)detail["propdetails"])
				{
					commissionPoster.PropDetailsStockOut(1, ptypeid, btypeid, AppUtils.FetchValue<ulong>(propdetail, "prop1"), AppUtils.FetchValue<ulong>(propdetail, "prop2"),
						AppUtils.FetchValue<ulong>(propdetail, "prop3"), AppUtils.FetchValue<string>(propdetail, "prop1name"), AppUtils.FetchValue<string>(propdetail, "prop2name"),
						AppUtils.FetchValue<string>(propdetail, "prop3name"), AppUtils.FetchValue<string>(detail, "pfullname"), AppUtils.FetchValue<decimal>(propdetail, "qty"));
				}
			}

			// The account entries and the bill index are written only after every detail has been
			// posted.
			ModifyAccount(bill, costTotal_all);
			BillUtils.WriteDlyndx(dbHelper, bill);

			CheckPTypes(Check_bill, "details");
		}

		/// <param name="vchcode">原单据号</param>
		/// <returns>红单号</returns>
		protected override ulong DoRedword(ulong vchcode)
		{
			// The base red-word runs first and supplies the new red voucher number that the rows
			// below are written under.
			ulong redVchcode = base.DoRedword(vchcode);

			//红冲本次成本
			IHashObjectList salesList = BillUtils.LoadDlyConsignPriceOther(dbHelper, vchcode);
			// The loaded flat rows are regrouped into a level structure, so each item carries its
			// propdetails list for the inner loop.
			salesList = BillDataConvertor.DetailToLevel((IList)salesList);

			CommissionPoster commissionPoster = new CommissionPoster(dbHelper);
			foreach (IHashObject item in salesList)
			{
				IHashObject data = BillUtils.WriteRedwordDly(dbHelper, redVchcode, item, true, "dlyother");
				BillUtils.WriteDlyDetails(dbHelper, data.GetValue<ulong>("dlyorder"), (IHashObjectList)item["propdetails"], true, "dlyother");

				//写委托商品业务日志
				ulong ptypeid = AppUtils.FetchValue<ulong>(item, "ptypeid");
				ulong btypeid = AppUtils.FetchValue<ulong>(item, "btypeid");
				// Passing negated quantity, cost and total to StockIn undoes the commission
				// stock-out recorded when the bill was saved.
				commissionPoster.StockIn(1, ptypeid, btypeid, -AppUtils.FetchValue<decimal>(item, "qty"),
					-AppUtils.FetchValue<decimal>(item, "costtotal"), -AppUtils.FetchValue<decimal>(item, "total"));
				foreach (IHashObject propdetail in (IList)item["propdetails"])
				{
					commissionPoster.PropDetailsStockIn(1, ptypeid, btypeid, propdetail.GetValue<ulong>("prop1"),
						propdetail.GetValue<ulong>("prop2"), propdetail.GetValue<ulong>("prop3"), -propdetail.GetValue<decimal>("qty"));
				}
			}

			return redVchcode;
		}

		/// <summary>
		/// Only costTotal_all is posted. It goes to one account as a positive entry and to the
		/// other as a negative one, so the two entries cancel, and Post writes them together.
		/// </summary>
		private void ModifyAccount(IHashObject bill, decimal costTotal_all)
		{
			ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
			string atypetypeid = (string)bill["atypetypeid"];
			decimal atypetotal = Convert.ToDecimal(bill["atypetotal"]);
			decimal billTotal = Convert.ToDecimal(bill["total"]);

			//货款账户
			AccountPoster accountPoster = new AccountPoster(dbHelper);
			accountPoster.PrepareDlya(bill, "0000100001", costTotal_all);
			//商品成本科目
			accountPoster.PrepareDlya(bill, "0000100008", -costTotal_all);
			accountPoster.Post();
		}

		protected override IHashObject DoNew()
		{
			IHashObject bill = base.DoNew();
			bill["vchcode"] = "0";
			bill["vchtype"] = VCHTYPE;
			bill["canmodify"] = true;
			// A fresh empty list stops the client showing details left over from a previous bill.
			bill["details"] = new System.Collections.ArrayList();//新建客户端会显示旧单据

			return bill;
		}

		protected override string DoGetSummaryTemplate(IHashObject bill)
		{
			return "委托退货【@pfullname】等从【@bfullname】:@efullname";
		}

		/// <summary>
		/// After base validation, checks quantity, price and total on the details list.
		/// </summary>
		protected override void DoValidate(IHashObject bill)
		{
			base.DoValidate(bill);
			CheckQtyPriceTotal(bill, "details");
		}
	}//ConsignBackBillHelper

}
