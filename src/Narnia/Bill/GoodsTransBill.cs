/*
 * Handles the goods transfer bill. Stock goes out of one warehouse (ktypeid) and into another
 * (ktypeid2), with separate out and in detail lists. The page decides between new, read and
 * draft-edit modes and masks cost prices for users who cannot view them. The helper checks stock
 * and cost input, posts out and in stock together, and books the out cost, the in cost and any
 * difference to accounts. Drafts are saved as two bakdly sets, one per direction.
 */
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
	[NeedLogin]
	public class GoodsTransBill : GoodsBill
	{
        /// <summary>
        /// Set to "***" only when the user may not view cost prices, and it is also passed to the
        /// client as costPriceReplaceText.
        /// </summary>
        string replaceText = string.Empty;

		public override void Initialize()
		{
			base.Initialize();

			UserLimitPower.CheckLoginUserPower(LimitName.GoodsTransBill, LimitAction.View);
			string mode = Request.QueryString["Mode"];
			ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
			IGoodsBillHelper helper = CreateBillHelper(DbHelper);

			if (vchcode == 0)
			{
				UserLimitPower.CheckLoginUserPower(LimitName.GoodsTransBill, LimitAction.Input);
				Context["bill"] = helper.New();
				mode = "New";
			}
			else
			{
				IHashObject bill = helper.Load(vchcode);
				// Any posted, non-draft bill is forced into Read. A draft keeps whatever Mode came
				// in the query string.
				if (!AppUtils.FetchValue<bool>(bill, "draft"))
					mode = "Read";
				if (mode == "Read")
				{
                    // Cost columns are formatted on both the in and out detail lists when viewing.
                    IHashObjectList data_dlyForIn = (IHashObjectList)bill["inDetails"];
                    AppUtils.FormatCostPrice(data_dlyForIn, "price", "costprice", "total", "costtotal");

                    IHashObjectList data_dlyForOut = (IHashObjectList)bill["outDetails"];
                    AppUtils.FormatCostPrice(data_dlyForOut, "price", "costprice", "total", "costtotal");
				}
				Context["bill"] = bill;
			}
			Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
			Context["mode"] = mode;

			//操作员打印权限
			Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.GoodsTransBill, LimitAction.Print);

			//查看成本价的权限
			bool canView = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
			Context["canLookCostPrice"] = canView;
			Context["costPriceReplaceText"] = "";
			if (!canView)
			{
				replaceText = "***";
				Context["costPriceReplaceText"] = replaceText;
			}

			Context["Op_IsShowDept"] = ProductController.SupportOp( ProductOp.DepartmentInfo);
		}

		protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
		{
			return new GoodsTransBillPageHelper(dbHelper);
		}

        /// <summary>
        /// 检查操作员还有没查看成本价的权限
        /// </summary>
        [WebMethod]
        public bool CheckUserPower()
        {
            return UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }
	}

	public class GoodsTransBillPageHelper : GoodsBillHelper
	{
		public GoodsTransBillPageHelper(DbHelper dbHelper)
			: base(dbHelper, 21)
		{
            // Passed as false, this turns off the base helper's default-warehouse reading, since
            // each direction has its own warehouse.
            readDefaultKType = false;
		}

		protected override IHashObject DoLoad(ulong vchcode)
		{
			return BillUtils.Load(dbHelper, vchcode, "dlyother_outin");
		}

		protected override GoodsStocksPoster DoCreateStockPoster()
		{
			return new GoodsStocksPoster(dbHelper, "dlyother_outin", GoodsStocksBillType.StockOutIn, false);
		}

		/// <summary>
		/// The base summary builder reads "details", so outDetails is put there for the call and
		/// then cleared so the saved bill does not keep a duplicate list.
		/// </summary>
		protected override void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
		{
			bill["details"] = bill["outDetails"];
			base.DoAutoCreateSummary_PTypeBill(bill, template);
			bill["details"] = null;
		}

		protected override string DoGetSummaryTemplate(IHashObject bill)
		{
			return "调拨【@pfullname】等货到【@kfullname2】:@efullname";
		}

		protected override void DoSave(IHashObject bill)
		{
			//权限
			UserLimitPower.CheckLoginUserPower(LimitName.GoodsTransBill, LimitAction.Post);

			// Both checks run on outDetails against the source warehouse before anything is
			// written, so a failed check leaves no index row.
			GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
			
			//检查非负库存
			checker.CheckNegStock(bill, "outDetails", "ktypeid", 0);
			//检查在途商品要录入成本价(转出检查 对日后操作的汇总成本无关 可以放静态检查里面做)
			checker.CheckInputCostPrice(bill, "outDetails", "ktypeid", 1);

			BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

			//写入
			//触发器使用成本价。入库是使用的触发器
			foreach (IDictionary<string, object> inData in (IList)bill["inDetails"])
			{
				//由于转入成本使用转出成本，所以转出必须填写成本价
				inData["needinputcostprice"] = true;
				inData["inputcostprice"] = inData["price"];//使用零售价
			}
			GoodsStocksPoster poster = DoCreateStockPoster();
			// Out and in are posted together, and the two cost totals are returned for the account
			// entries.
			CostTotals costTotals = poster.PostOutIn(bill);
			ModifyAccount(bill, costTotals.TotalOut, costTotals.TotalIn);
			
			CheckPTypes(Check_bill, "outDetails");       
		}

		/// <summary>
		/// The source warehouse is credited the out cost and the target warehouse debited the in
		/// cost. A difference goes to a third account only when it is nonzero. For example, out 100
		/// and in 105 give -100, +105 and +5.
		/// </summary>
		private void ModifyAccount(IHashObject bill, decimal outTotal, decimal inTotal)
		{
			AccountPoster poster = new AccountPoster(dbHelper);
			//转出账户
			poster.PrepareDlya(bill, "0000100001", -outTotal, "ktypeid");
			//转入账户
			poster.PrepareDlya(bill, "0000100001", inTotal, "ktypeid2");
			//写入损益账户
			if (inTotal - outTotal != 0)
				poster.PrepareDlya(bill, "000030000200005", inTotal - outTotal);
			poster.Post();
		}

        /// <summary>
        /// 写入草稿
        /// </summary>
		protected override void DoSaveDraft(IHashObject bill)
		{
			// Any draft saved earlier for this bill is deleted before the index is rewritten, so
			// saving again replaces the draft rather than adding another.
			CheckDraftStatus(bill);

			DeleteSavedDraft(bill);

			BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);

			//保存转出明细
			WriteBakdly(bill, "outDetails", (int)StockIoType.StockOut, true);

			//保存转入明细
			WriteBakdly(bill, "inDetails", (int)StockIoType.StockIn, false, "ktypeid2");
		}

        /// <summary>
        /// 修改系统单据的数据
        /// </summary>
		protected override IHashObject DoNew()
		{
			IHashObject bill = base.DoNew();
			bill["vchcode"] = "0";
			bill["vchtype"] = VCHTYPE;
			bill["canmodify"] = true;
			bill["details"] = new ArrayList();//新建客户端会显示旧单据

			return bill;
		}

		/// <summary>
		/// Quantity, price and total are checked on inDetails, not on "details".
		/// </summary>
		protected override void DoValidate(IHashObject bill)
		{
			base.DoValidate(bill);
			CheckQtyPriceTotal(bill, "inDetails");
		}
	}
}
