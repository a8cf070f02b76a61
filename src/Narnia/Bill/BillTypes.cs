using Carpa.Web.Script;

namespace Narnia.Bill
{
	/// <summary>The bill helpers as the bill pages use them.</summary>
	public interface IGoodsBillHelper
	{
		IHashObjectList Save(IHashObject bill);
		void SaveDraft(IHashObject bill);
		string GetNumber();
		IHashObject New();
		IHashObject Load(ulong vchcode);
		IHashObject ExactSearchBaseInfo(string baseInfoType, string filterstr, IHashObject info);
		IHashObject GetBaseInfo(string baseInfoType, IHashObject info);
	}

	/// <summary>A helper of any bill kind, as the order query reverses a bill through it.</summary>
	public interface IBillHelper
	{
		void Redword(ulong vchcode);
	}

	/// <summary>The way a goods bill moves stock.</summary>
	public enum GoodsStocksBillType
	{
		StockIn,
		StockOut,
		StockInOut,
		StockOutIn
	}

	/// <summary>bakdly.usedtype of a two-leg bill's rows (LoadBakdlyOut reads 0, LoadBakdlyIn 1).</summary>
	public enum StockIoType
	{
		StockOut = 0,
		StockIn = 1
	}

	/// <summary>What GoodsStocksPoster.Post writes.</summary>
	public enum GoodsStocksPostType
	{
		StockAndWriteDly,
		StockAndUpdateDly,
		WriteDlyOnly
	}

	/// <summary>Bill type numbers (dlyndx.vchtype) named in the code.</summary>
	public enum VchType
	{
		None = 0,
		StockOrder = 7,
		SaleOrder = 8,
		StockBill = 34,
		PostBill = 45,
		CommissionBalanceBill = 28,
		CommissionChangePriceBill = 51
	}

	/// <summary>Bill type numbers as plain ints.</summary>
	public static class MTVchType
	{
		public const int StockBackBill = 6;
		public const int SaleBill = 11;
	}

	public static class BillType
	{
		public const int Commission = 27;
		public const int DLYORDER = 144;
	}

	public static class BillVchType
	{
		public const int Bankroll_Addition = 131;
	}

	/// <summary>bakdlya.usedtype of a draft's money row (LoadBakDlyMoney reads usedtype 1).</summary>
	public enum BakDlyaUsedType
	{
		Total = 1
	}

	/// <summary>gatheringdly.type and the usedtype of the rows a business bill writes.</summary>
	public enum BizBillType
	{
		FirstAccount = 2,
		FreightAccount = 3
	}

	public enum CustomerBizBillType
	{
		CustomerBalanceBill = 2
	}

	public enum GatheringPayType
	{
		Normal = 0,
		Freight = 1
	}

	/// <summary>The unit a bill line is entered in (0 none, 1 the standard unit).</summary>
	public enum BillUnitType
	{
		None = 0,
		Standard = 1
	}
}
