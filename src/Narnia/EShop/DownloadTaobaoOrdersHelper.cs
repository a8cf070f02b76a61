/*
 * Downloads orders for one online shop through TaobaoGateway, turns each into a local delivery
 * order with detail and property rows, optionally merges orders that share buyer fields, and
 * stores them in dlyndx_eshoporder_send, bakdly_eshoporder_send and bakdly_eshoporder_send_detail.
 * Download is the entry point: it saves the merge and date-span settings, fetches orders
 * (FilterOrders drops trades already saved), adds per-line mall fees and hands off to SubDownload.
 * SubDownload builds and merges the local orders inside one transaction, then saves each order in
 * a transaction of its own. Orders whose products cannot be mapped are left out and reported
 * through lists placed in the returned hash object. Lookup tables are read once per helper
 * instance and cached in fields, so changes made to them after the first read are not seen by that
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.EShop
{
	using Core;
	using Bill;
	using Narnia.Lib;

	using COM.Seagull.ExpressPrint.Bill;

	public class DownloadTaobaoOrdersHelper
	{
		/// <summary>
		/// Shared by every query and transaction here; each method adds its parameters with
		/// AddParameter right before running its statement, so keep adding and executing adjacent
		/// when changing a query.
		/// </summary>
		DbHelper dbHelper;

		/// <summary>
		/// Cache of every ptype_relation row of the profile, each tagged with taobao_item_key;
		/// filled by LoadRelations and searched by LoadRelation once set.
		/// </summary>
		IHashObjectList relations;
		/// <summary>
		/// Set in the constructor from AppUtils.QtyFactorPids(); PreparePTypeParams checks SKU item
		/// PIDs against its keys to find quantity-factor properties.
		/// </summary>
		IHashObject qtyFactorPids;
		/// <summary>
		/// Lazy cache of taobao_cid values from ptype_taobaoclass, filled on the first
		/// GetTaobaoClassExists call.
		/// </summary>
		IHashObjectList taobaoClasses;
		/// <summary>
		/// Lazy cache of ptype_taobaovalue rows tagged with a "cid:pid" findkey, filled by
		/// GetSysPropId.
		/// </summary>
		IHashObjectList taobaoProps;
		/// <summary>
		/// Cache of distinct relation cids filled by LoadCids; while it is null, LoadCid queries
		/// the table per item instead.
		/// </summary>
		IHashObjectList cids;

		public	DownloadTaobaoOrdersHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
			this.qtyFactorPids = AppUtils.QtyFactorPids();
		}

		/// <summary>
		/// Returns 24 entries, id 0 to 23, each carrying the same number as a string under "hour".
		/// </summary>
		public static IHashObjectList GetHours()
		{
			IHashObjectList hourList = new HashObjectList();
			for (int i = 0; i <= 23; i ++) {
				IHashObject hour = new HashObject();
				hour["id"] = i;
				hour["hour"] = i.ToString();
				hourList.Add(hour);
			}
			return hourList;
		}

		/// <summary>
		/// Same shape as GetHours but with 60 entries, id 0 to 59, under "minute".
		/// </summary>
		public static IHashObjectList GetMinutes()
		{
			IHashObjectList minuteList = new HashObjectList();
			for (int i = 0; i <= 59; i ++) {
				IHashObject hour = new HashObject();
				hour["id"] = i;
				hour["minute"] = i.ToString();
				minuteList.Add(hour);
			}
			return minuteList;
		}

		/// <summary>
		/// Returns the per-category technical service rate of the current profile; ModifyEShopOrder
		/// matches rows by taobao_cid and reads technicalservicerate as a percentage.
		/// </summary>
		public IHashObjectList GetServiceRateConfig() {
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			return dbHelper.Select("select technicalservicerate,taobao_cid from ptype_taobaoclass where profileid=@profileid");
		}

		/// <summary>
		/// Runs the whole download in a fixed order: settings are stored, the numeric status is
		/// mapped to a trade status string (null for an id outside 1 to 5), orders are fetched,
		/// fees are applied and SubDownload converts them. receiver, receivermobile and
		/// receivereshopaccount use "0" to switch a merge key off, and receiveraddress "1" allows
		/// merging across differing addresses.
		/// </summary>
		public IHashObject Download(ulong eshopId, DateTime beginDate, DateTime endDate, int orderStatusId,
        string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
		{

			SaveMergeAndDateSpanConfig(receiver, receivermobile, receivereshopaccount, receiveraddress, beginDate, endDate);

			string tradeStatus = GetTradeStatus(orderStatusId);
			List<EShopOrder> eshopOrders = DownloadEShopOrders(eshopId, beginDate, endDate, tradeStatus);

			// Fees must be computed before SubDownload, because BuildLocalOrderMain and
			// BuildLocalOrderDetail copy Mallfee from the order and from each line.
			IHashObjectList ServiceRateList = GetServiceRateConfig();

			ModifyEShopOrder(eshopOrders,ServiceRateList);

			return SubDownload(eshopOrders, eshopId, receiver, receivermobile, receivereshopaccount, receiveraddress);
		}

		/// <summary>
		/// Building, summary creation and merging share one transaction, since
		/// BuildLocalOrderPropDetail may insert property values while lines are built; any
		/// exception rolls it back and is rethrown. The returned object holds only the four problem
		/// lists filled by BuildLocalOrderList, not the orders themselves.
		/// </summary>
		public IHashObject SubDownload(
        List<EShopOrder> eshopOrders, ulong eshopId, string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
		{
			IHashObject result = new HashObject();
			IHashObjectList sendOrderList = null;

			dbHelper.BeginTransaction();
			try {
				// Throws if the profile may not be changed, before any local order is built or any
				// property value inserted.
				AppUtils.CheckProfileCanModify(dbHelper);

				// 0 when the shop row is missing; the id is copied onto every order and line.
				ulong ktypeId = GetKtypeId(eshopId);
				IHashObjectList tempList = BuildLocalOrderList(eshopId, ktypeId, eshopOrders, result);

				// Summaries are set per order before merging, and MergeToOrder does not rebuild
				// them, so a merged parent keeps the summary of the order it was cloned from.
				AutoCreateSummary(tempList);
				List<string> mergeConfigs = HandleMergeConfig(receiver, receivermobile, receivereshopaccount);
				sendOrderList = AutoMerge(tempList, mergeConfigs, receiveraddress);

				dbHelper.CommitTransaction();
			} catch {
				dbHelper.RollbackTransaction();
				throw;
			}

			// Saving runs after the commit with one transaction per order, so a failure leaves the
			// orders saved before it in place and rethrows. With no merge keys chosen,
			// sendOrderList is the very list built above.
			SaveLocalOrderList(sendOrderList);
			return result;
		}

		//取出淘宝服务费，并累加到网店订单其中获得网店订单总服务费
		private void ModifyEShopOrder(List<EShopOrder> eshopOrders, IHashObjectList ServiceRateList) {
			// Only orders whose SellerType is "B" get fees; others keep whatever Mallfee they came
			// with. Each line's rate is found by its category id and its fee is Total * rate / 100
			// rounded to 2 places, e.g. Total 199.00 at rate 5 gives 9.95. Lines with no rate row,
			// or a rate of 0, keep their own Mallfee and are not added to the order sum.
			decimal mallfee;
			decimal technicalservicerate;
			foreach(EShopOrder eshopOrder in eshopOrders) {
				if (!eshopOrder.SellerType.Equals("B")) { continue; }

				mallfee = 0;
				foreach(EShopOrderDetail eshoporderdetail in eshopOrder.Details) {
					technicalservicerate = 0;
					// The category id is parsed as a number because taobao_cid is matched as a
					// long; a non-numeric CID throws here.
					IHashObject technicalserviceraterow = ServiceRateList.Find("taobao_cid", long.Parse(eshoporderdetail.PType.CID.ToString()));
					if (technicalserviceraterow == null) { continue; }

					technicalservicerate = technicalserviceraterow.GetValue<decimal>("technicalservicerate");

					if (technicalservicerate == 0) { continue; }
					eshoporderdetail.Mallfee = Math.Round(eshoporderdetail.Total * technicalservicerate/100, 2);
					mallfee += eshoporderdetail.Mallfee;
				}
				// The order fee is replaced by the sum, so a "B" order with no rated lines ends
				// with 0.
				eshopOrder.Mallfee = mallfee;
			}
		}

		/// <summary>
		/// Turns the three switches into the local order field names FindMergeDestOrder compares; a
		/// switch is on for any value other than "0". An empty result makes AutoMerge skip merging
		/// altogether.
		/// </summary>
		private List<string> HandleMergeConfig(string receiver, string receivermobile, string receivereshopaccount)
		{
			List<string> result = new List<string>();
			if (receiver != "0") result.Add("receiver");
			if (receivermobile != "0") result.Add("receiverMobile");
			if (receivereshopaccount != "0") result.Add("customershopaccount");
			return result;
		}

		static void AutoCreateSummary(IHashObjectList list)
		{
			foreach (IHashObject order in list) {
				string sum = string.Format("销售【@eshoppfullname】等【@lines】种商品给:【{0}】", order["customershopaccount"].ToString());
				Narnia.Bill.BillUtils.AutoCreateSummary_EShopPTypeBill(order, sum);
			}
		}
		/// <summary>
		/// Stores the merge switches as system data, plus a day span derived from the range: whole
		/// days between the dates minus one, floored at 0. A range of 3 days 6 hours gives Days 3
		/// and a span of 2; any range shorter than 2 days gives 0.
		/// </summary>
		private void SaveMergeAndDateSpanConfig(
        string receiver, string receivermobile, string receivereshopaccount, string receiveraddress, DateTime beginDate, DateTime endDate)
		{
			//保存合并订单设置
			AppUtils.SetSysData(dbHelper, "receiver", receiver);
			AppUtils.SetSysData(dbHelper, "receivermobile", receivermobile);
			AppUtils.SetSysData(dbHelper, "customershopaccount", receivereshopaccount);
			AppUtils.SetSysData(dbHelper, "receiveraddress", receiveraddress);

			int downloadOrderDaySpan = (endDate - beginDate).Days - 1;
			if (downloadOrderDaySpan < 0) downloadOrderDaySpan = 0;
			AppUtils.SetSysData(dbHelper, "downloadOrderDaySpan", downloadOrderDaySpan.ToString());
		}

		/// <summary>
		/// Converts downloaded orders to local order hash objects, each carrying buyerInfo and a
		/// details list. The four problem lists are put into orderPtypes before anything else, so
		/// the caller finds them even when no orders came back. An order is dropped once any of its
		/// lines sets ignorePType: unknown category, failed category check, missing relation,
		/// category mismatch, or a property problem reported by the detail builders. ignorePTypes
		/// and passPTypes remember categories and items already rejected in this call so the
		/// gateway is not asked again.
		/// </summary>
		private IHashObjectList BuildLocalOrderList(
        ulong eshopId, ulong ktypeId, List<EShopOrder> eshopOrders, IHashObject orderPtypes)
		{
			IHashObjectList manualOrderTids = new HashObjectList();
			IHashObjectList needEnablePropPtypes = new HashObjectList();
			IHashObjectList needReloadPtypes = new HashObjectList();

			IHashObjectList notLoadPtypes = new HashObjectList();
			List<string> ignorePTypes = new List<string>();
			List<string> passPTypes = new List<string>();

			orderPtypes["notloadptypes"] = notLoadPtypes;
			orderPtypes["manualordertids"] = manualOrderTids;
			orderPtypes["needenablepropptypes"] = needEnablePropPtypes;
			orderPtypes["needreloadptypes"] = needReloadPtypes;

			IHashObjectList tempList = new HashObjectList();
			// An empty download returns here, before the relation cache is loaded.
			if (eshopOrders.Count == 0) return tempList;

			// Loads the relation cache so LoadRelation below searches memory instead of querying
			// once per line.
			LoadRelations();
			ulong profileId = AppUtils.GetProfileId();

			foreach (EShopOrder eshopOrder in eshopOrders)
			{
				IHashObject localOrderMain = BuildLocalOrderMain(eshopId, ktypeId, profileId, eshopOrder);
				IHashObject buyerInfo = BuildBuyerInfo(eshopOrder);
				localOrderMain["buyerInfo"] = buyerInfo;

				// The cast relies on BuildLocalOrderMain storing the vchcode as a ulong.
				ulong vchcode = (ulong)localOrderMain["vchcode"];
				IHashObjectList localOrderDetails = new HashObjectList();
				localOrderMain["details"] = localOrderDetails;

				bool ignoreOrder = false;
				bool ignorePType = false;

				foreach (EShopOrderDetail eshopDetail in eshopOrder.Details)
				{
					string cid = eshopDetail.PType.CID;
					bool cidExists = GetTaobaoClassExists(cid);

					// For a category absent from ptype_taobaoclass, one already rejected in this
					// call drops the order at once; otherwise the gateway check in CheckOrderCid
					// decides.
					if (!cidExists) {
						if (ignorePTypes.Contains(cid)) {
							ignorePType = true;
							BuildManualTids(manualOrderTids, eshopOrder.TradeId);
							break;
						} else {
							CheckOrderCid(eshopId, manualOrderTids, eshopOrder, cid, out ignoreOrder);
							if (ignoreOrder) {
								ignorePType = true;
								BuildManualTids(manualOrderTids, eshopOrder.TradeId);
								ignorePTypes.Add(cid);
								break;
							}
						}
					}

					//筛选好，准备处理
					string taobao_iid, taobao_pids, taobao_pnames, taobao_vids, eshoppfullname;
					// PreparePTypeParams fills these out values from the line's single SKU, if it
					// has exactly one.
					decimal qtyfactor;

					PreparePTypeParams(eshopDetail, out taobao_iid, out taobao_pids, out taobao_pnames, out taobao_vids,
            out eshoppfullname, out qtyfactor);

					// Relations are keyed by item id plus the comma-joined pid and vid lists; when
					// the exact key misses, ReLoadRelation retries with the pairs reversed.
					IHashObject relation = LoadRelation(taobao_iid, taobao_pids, taobao_vids);

					if (relation == null) {
						relation = ReLoadRelation(taobao_iid, taobao_pids, taobao_vids);
					}

					// With no relation the order is dropped either way, but the item is listed in
					// notLoadPtypes when its live data exists and its category agrees with what
					// was seen before, so it can be offered for linking; otherwise the trade goes
					// to manualOrderTids.
					if (relation == null) {
						ignorePType = true;
						if (passPTypes.Contains(eshopDetail.PType.IID)) {
							BuildManualTids(manualOrderTids, eshopOrder.TradeId);
							break;
						}
						EShopPType ptype = GetPtypeDigest(eshopDetail.PType.IID, eshopId);
						if (ptype == null) {
							BuildManualTids(manualOrderTids, eshopOrder.TradeId);
							passPTypes.Add(eshopDetail.PType.IID);
							break;
						}

						// An item already listed in notLoadPtypes is checked against the category
						// stored there; a first sighting is checked against the live item.
						IHashObject notloadptype = notLoadPtypes.Find("taobao_iid", eshopDetail.PType.IID);
						if (notloadptype != null) {
							if (notloadptype["taobao_cid"].ToString() != eshopDetail.PType.CID) {
								BuildManualTids(manualOrderTids, eshopOrder.TradeId);
								break;
							}
						} else {
							if (eshopDetail.PType.CID != ptype.CID) {
								BuildManualTids(manualOrderTids, eshopOrder.TradeId);
								break;
							}
						}

						BuildNotLoadPtypeList(eshopId, notLoadPtypes, eshopOrder,
							eshopDetail, taobao_iid, taobao_pids, taobao_pnames, taobao_vids, eshoppfullname, ptype, manualOrderTids);
						// continue rather than break: the order's remaining lines are still
						// examined so their items can be listed too, although the order is already
						// excluded.
						continue;
					}

					// linktype is 1 when the relation points at a product and 2 when it points at
					// a suite, as computed in LoadPTypeRelations.
					int linktype = relation.GetValue<int>("linktype");
					if (linktype == (int)PTypeLinkType.Normal) {
						//单品
						IHashObject localOrderDetail = BuildLocalOrderPTypeDetail(eshopId, ktypeId, vchcode,
							eshopDetail, eshoppfullname, relation, qtyfactor, manualOrderTids, needReloadPtypes, needEnablePropPtypes, out ignoreOrder, eshopOrder.TradeId);
						localOrderDetails.Add(localOrderDetail);

						if (ignoreOrder) ignorePType = true;
					}
					else {
						//套餐
						IHashObjectList localOrderDetails2 = BuildLocalOrderSuiteDetails(eshopId, ktypeId, vchcode,
							eshopDetail, eshoppfullname, relation, qtyfactor, manualOrderTids, needReloadPtypes, needEnablePropPtypes, out ignoreOrder, eshopOrder.TradeId);
						localOrderDetails.AddRange(localOrderDetails2);

						if (ignoreOrder) ignorePType = true;
					}
				}

				// Lines already added to localOrderDetails are discarded with the order, while
				// property rows inserted while building them remain in the open transaction.
				if (ignorePType) continue;
				tempList.Add(localOrderMain);
			}

			return tempList;
		}

		/// <summary>
		/// Retries a relation lookup with the pid and vid lists reversed, e.g. pids "10,20" with
		/// vids "7,8" become "20,10" and "8,7". A pid list of length 1 or 3 returns null at once.
		/// The vid list must have at least as many entries as the pid list.
		/// </summary>
		private IHashObject ReLoadRelation(string taobao_iid, string taobao_pids, string taobao_vids)
		{
			if (taobao_pids.Length == 1 || taobao_pids.Length == 3) return null;

			string[] pidAry = taobao_pids.Split(new char[]{','});
			string[] vidAry = taobao_vids.Split(new char[]{','});

			var pidSb = new System.Text.StringBuilder();
			var vidSb = new System.Text.StringBuilder();
			for (int i = pidAry.Length - 1; i >= 0; i--) {
				if (pidSb.Length > 0) {
					pidSb.Append(",");
					vidSb.Append(",");
				}

				pidSb.Append(pidAry[i].ToString());
				vidSb.Append(vidAry[i].ToString());
			}

			string new_taobao_pids = pidSb.ToString();
			string new_taobao_vids = vidSb.ToString();

			return LoadRelation(taobao_iid, new_taobao_pids, new_taobao_vids);
		}

		/// <summary>
		/// Adds the trade only if it is not listed yet, so each trade appears once however many of
		/// its lines fail.
		/// </summary>
		private static void BuildManualTids(
        IHashObjectList manualOrderTids, string tid)
		{
			IHashObject idHasObject = manualOrderTids.Find("tid", tid);
			if (idHasObject == null) {
				idHasObject = new HashObject();
				idHasObject["tid"] = tid;
				manualOrderTids.Add(idHasObject);
			}
		}

		/// <summary>
		/// Asks the gateway for the category; a null or empty answer lists the trade for manual
		/// handling and sets ignoreOrder, any other answer clears it.
		/// </summary>
		private void CheckOrderCid(ulong eshopId, IHashObjectList manualOrderTids, EShopOrder eshopOrder, string cid, out bool ignoreOrder)
		{
			TaobaoGateway api = BuildTaobaoGateway(eshopId);

			var catObj = api.GetTaoBaoCat(cid);
			if (catObj == null || catObj.Count == 0) { //不能是父类
				IHashObject matchedTid = manualOrderTids.Find("tid", eshopOrder.TradeId);
				if (matchedTid == null) {
					matchedTid = new HashObject();
					matchedTid["tid"] = eshopOrder.TradeId;
					manualOrderTids.Add(matchedTid);
				}

				ignoreOrder = true;
				return;
			}

			ignoreOrder = false;
		}

		/// <summary>
		/// Throws a parse error for a non-numeric cid, because the cached taobao_cid values are
		/// compared as long.
		/// </summary>
		private bool GetTaobaoClassExists(string cid)
		{
			if (taobaoClasses == null) {
				string selectSQL0 = "select taobao_cid from ptype_taobaoclass where profileid=@profileid";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				taobaoClasses = dbHelper.Select(selectSQL0);
			}

			var cidNodeObject = taobaoClasses.Find("taobao_cid", long.Parse(cid));
			return cidNodeObject != null;
		}

		/// <summary>
		/// Groups unlinked items by item id. The first line of an item creates the entry with its
		/// live title, categories, pid/vid key and a trades list; later lines of the same item only
		/// add their order to that trades list and return. ptypeid 0 and linktype -1 mark the entry
		/// as not yet linked.
		/// </summary>
		private void BuildNotLoadPtypeList(ulong eshopId, IHashObjectList notloadptypes,
      EShopOrder eshopOrder, EShopOrderDetail eshopDetail, string taobao_iid,
			string taobao_pids, string taobao_pnames, string taobao_vids, string eshoppfullname, EShopPType ptype,
			IHashObjectList manualOrderTids)
		{
			// The taobaoQtyFactorPids app setting is read here and passed to IfHave_qtyfactor.
			string taobao_QtyFactorPids = System.Configuration.ConfigurationManager.AppSettings["taobaoQtyFactorPids"].ToString();

			List<EShopOrder> trades = null;
			IHashObject iidHasObject = notloadptypes.Find("taobao_iid", taobao_iid);
			if (iidHasObject != null) trades = (List<EShopOrder>)iidHasObject["trades"];
			else trades = new List<EShopOrder>();
			trades.Add(eshopOrder);

			if (iidHasObject != null) return;

			IHashObject notLoadIIdHasObject = new HashObject();

			notLoadIIdHasObject["taobao_iid"] = taobao_iid;
			notLoadIIdHasObject["taobao_title"] = ptype.Name;
			notLoadIIdHasObject["eshoppfullname"] = eshoppfullname;

			notLoadIIdHasObject["taobao_sellercid"] = ptype.SellerCID;
			notLoadIIdHasObject["taobao_cname"] = ptype.Cname;
			notLoadIIdHasObject["taobao_sellercname"] = ptype.SellerCName;
			notLoadIIdHasObject["taobao_cid"] = ptype.CID;

			notLoadIIdHasObject["have_qtyfactor"] = IfHave_qtyfactor(eshopDetail.PType, taobao_QtyFactorPids);

			notLoadIIdHasObject["taobao_pids"] = taobao_pids;
			notLoadIIdHasObject["taobao_vids"] = taobao_vids;

			// Same "iid_pids_vids" form as taobao_item_key on cached relations, e.g. iid 123, pids
			// "10,20" and vids "7,8" give "123_10,20_7,8".
			string taobaoItemKey = GetTaobaoItemKey(taobao_iid, taobao_pids, taobao_vids);
			notLoadIIdHasObject["taobao_item_key"] = taobaoItemKey;

			notLoadIIdHasObject["ptypeid"] = 0;

			notLoadIIdHasObject["eshopid"] = eshopId;
			notLoadIIdHasObject["ucode"] = "";
			notLoadIIdHasObject["propnames"] = taobao_pnames;
			notLoadIIdHasObject["linktype"] = -1;

			notLoadIIdHasObject["ptypeunit"] = string.Empty;
			notLoadIIdHasObject["pname"] = null;
			notLoadIIdHasObject["ptype_suiter_id"] = string.Empty;
			notLoadIIdHasObject["trades"] = trades;
			notLoadIIdHasObject["skus"] = eshopDetail.PType.Skus;
			notLoadIIdHasObject["outer_id"] = ptype.OutId;
			notLoadIIdHasObject["pic_url"] = ptype.Pic_Url;

			notLoadIIdHasObject["findkey"] = taobaoItemKey;

			notloadptypes.Add(notLoadIIdHasObject);
		}

		/// <summary>
		/// Returns 1 at the first SKU item whose name contains either fixed phrase or whose PID
		/// equals one character of cancelPids taken as a string, and 0 otherwise or when there are
		/// no SKUs. The phrase test sits inside the loop over cancelPids, so an empty cancelPids
		/// tests nothing and gives 0.
		/// </summary>
		private int IfHave_qtyfactor(EShopPType eshopPType, string cancelPids) {
			short result = 0;
			List<EShopPTypeSku> skus = eshopPType.Skus;

			if (skus != null) {
				for (int i = 0; i < skus.Count; i++) {
					List<EShopPTypeSkuItem> items = skus[i].Items;
					for (int j = 0; j < items.Count; j++) {
						for (int k = 0; k < cancelPids.Length; k++) {
							if (items[j].PName.Contains("买的多，价更低") ||
							items[j].PName.Contains("买的多，便宜多") ||
							items[j].PID.Equals(cancelPids[k].ToString())) {
								result = 1;
								return result;
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Builds a gateway signed in with the shop's account and session key from its stored
		/// session info.
		/// </summary>
		private TaobaoGateway BuildTaobaoGateway(ulong eshopId)
		{
			var api = new TaobaoGateway();
			IHashObject shopInfo = EShopUtils.GetTaobaoSessionInfo(dbHelper, eshopId);
			api.TaobaoAccount = shopInfo.GetValue<string>("shopaccount");
			api.TaobaoSessionKey = shopInfo.GetValue<string>("taobao_sessionkey");
			return api;
		}

		/// <summary>
		/// With merge keys, returns clones of every input order followed by one new parent per
		/// merge group. Orders are folded in input order: each joins the first earlier group it
		/// can, otherwise it starts one. A group whose tradeid gained a comma became a parent, e.g.
		/// trades T1 and T2 give "T1,T2" and a fresh vchcode. Source orders stay in the result with
		/// isMergeSrc true and mergedVchcode set to their parent's vchcode.
		/// </summary>
		public IHashObjectList AutoMerge(IHashObjectList List, List<string> mergeConfigs, string receiveraddress)
		{
			if (mergeConfigs.Count == 0) return List;

			IHashObjectList result = new HashObjectList();
			for (int i = 0; i < List.Count; i++) {
				result.Add(List[i].Clone());
			}

			IHashObjectList TempList = new HashObjectList();
			for (int i = 0; i < List.Count; i++)
			{
				IHashObject order = List[i].Clone();

				// receiveraddress "1" allows merging orders whose address fields differ.
				bool mergeDiffAddress = receiveraddress == "1";
				IHashObject destOrder = FindMergeDestOrder(order, TempList, mergeConfigs, mergeDiffAddress);
				// The stored clone is changed by later merges, so the first order of each group
				// becomes the parent object itself.
				if (destOrder == null) TempList.Add(order);
				else MergeToOrder(order, destOrder);
			}

			IHashObjectList mergedOrderList = new HashObjectList();
			for (int i = 0; i < TempList.Count; i++)
			{
				//有子订单的即为 合并产生的母订单
				if (TempList[i]["tradeid"].ToString().IndexOf(',') > 0) {
					mergedOrderList.Add(TempList[i]);
				}
			}

			// Sources are marked by searching each parent's comma-joined tradeid for the source's
			// tradeid with Contains.
			for (int i = 0; i < mergedOrderList.Count; i++)
			{
				for (int k = 0; k < result.Count; k++)
				{
					if (mergedOrderList[i]["tradeid"].ToString().Contains(result[k]["tradeid"].ToString()))
					{
						result[k]["isMergeSrc"] = true;
						result[k]["mergedVchcode"] = mergedOrderList[i]["vchcode"];
					}
				}
			}

			// Parents are appended after all sources, so SaveLocalOrderList saves every source
			// before any parent.
			for (int i = 0; i < mergedOrderList.Count; i++)
			{
				result.Add(mergedOrderList[i]);
			}

			//把买家留言和卖家订单备注合并到主订单中
			foreach (HashObject mergedOrder in mergedOrderList) {
				// The parent's memo and message are rebuilt from its lines, each non-empty value
				// followed by ";", e.g. lines with memos "A" and "B" give "A;B;"; hasmemo becomes
				// true when any line has either value.
				IHashObjectList list = mergedOrder.GetValue<IHashObjectList> ("details");
				string memo = "";
				string message = "";
				bool hasmemo = false;
				foreach (HashObject item in list) {
					if (!string.IsNullOrEmpty(item.GetValue<string>("sellermemo"))) {
						memo = memo + item.GetValue<string>("sellermemo") + ";";
						hasmemo = true;
					}

					if (!string.IsNullOrEmpty(item.GetValue<string>("buyermessage"))) {
						message = message + item.GetValue<string>("buyermessage") + ";";
						hasmemo = true;
					}
				}

				mergedOrder["sellermemo"] = memo;
				mergedOrder["buyermessage"] = message;
				mergedOrder["hasmemo"] = hasmemo;
			}

			return result;
		}


		/// <summary>
		/// Returns the first group in TempList whose value for every merge key equals the order's
		/// (null counts as "") and that passes the address rule, or null when none does. Values are
		/// cast to string, so merge key fields must hold strings or nulls.
		/// </summary>
		private IHashObject FindMergeDestOrder(IHashObject order, IHashObjectList TempList, List<string> mergeConfigs, bool mergeDiffAddress)
		{
			IHashObject result = null;
			foreach (IHashObject TempItem in TempList)
			{
				// Cash-on-delivery orders (iscod other than 0, or a missing value, which counts as
				// 1) are never merged, as target or as mergee.
				if (TempItem.GetValue<int>("iscod", 1) != 0 || order.GetValue<int>("iscod", 1) != 0) continue;

				bool find = true;
				foreach (string config in mergeConfigs)
				{
					string src = order[config] != null ? (string)order[config] : "";
					string dest = TempItem[config] != null ? (string)TempItem[config] : "";
					if (src != dest) { find = false; break; }
				}

				// result is cleared after each candidate that is not returned, so a key match that
				// fails the address rule never leaks out as the answer.
				if (find) { result = TempItem; }
				if (CheckIsUseAddress(order, mergeDiffAddress, result) != null) {
					return result;
				}
				result = null;
			}

			return result;
		}

		/// <summary>
		/// With mergeDiffAddress the candidate passes unchanged, null included; otherwise province,
		/// city, district and street address must be equal after trimming, with null treated as "".
		/// </summary>
		private IHashObject CheckIsUseAddress(IHashObject order, bool mergeDiffAddress, IHashObject destOrder)
		{
			if (mergeDiffAddress) return destOrder;

			if (destOrder == null) return null;

			string src1 = order["receiverProvince"] != null ? order["receiverProvince"].ToString().Trim() : "";
			string src2 = order["receiverCity"] != null ? order["receiverCity"].ToString().Trim() : "";
			string src3 = order["receiverDistrict"] != null ? order["receiverDistrict"].ToString().Trim() : "";
			string src4 = order["receiverAddress"] != null ? order["receiverAddress"].ToString().Trim() : "";

			string dest1 = destOrder["receiverProvince"] != null ? destOrder["receiverProvince"].ToString().Trim() : "";
			string dest2 = destOrder["receiverCity"] != null ? destOrder["receiverCity"].ToString().Trim() : "";
			string dest3 = destOrder["receiverDistrict"] != null ? destOrder["receiverDistrict"].ToString().Trim() : "";
			string dest4 = destOrder["receiverAddress"] != null ? destOrder["receiverAddress"].ToString().Trim() : "";

			if (src1 == dest1 && src2 == dest2 && src3 == dest3 && src4 == dest4) return destOrder;
			return null;
		}


		/// <summary>
		/// Folds order into destOrder: trade ids are comma-joined, total, customer freight fee,
		/// mall fee and weight are added, and the parent gets a new vchcode so it no longer shares
		/// a key with the order it was cloned from. Every line of both orders is cloned with its
		/// propdetail and given the parent's vchcode and a new dlyorder.
		/// </summary>
		private void MergeToOrder(IHashObject order, IHashObject destOrder)
		{
			var destOrderDict = (IDictionary<string, object>)destOrder;
			destOrderDict["tradeid"] = destOrderDict["tradeid"] + "," + order["tradeid"].ToString();
			destOrder["total"] = destOrder.GetValue<double>("total") + order.GetValue<double>("total");                              //订单应付金额
			destOrder["customerfreightfee"] = destOrder.GetValue<double>("customerfreightfee") + order.GetValue<double>("customerfreightfee");  //顾客邮费
			destOrder["ismerged"] = true;                                                       //是否被合并过
			destOrder["vchcode"] = DbHelper.NewCuid();                                       //重新生成订单主键
			destOrder["mallfee"] = destOrder.GetValue<double>("mallfee") + order.GetValue<double>("mallfee");                 //网店手续费
			destOrder["weight"] = destOrder.GetValue<decimal>("weight") + order.GetValue<decimal>("weight");                  //订单的重量

			//如果当前订单是上门取货，则把另外一个订单的收件人信息赋值入当前订单中
			if (destOrder["freighttype"].ToString() == "1") {
				if (order["freighttype"].ToString() == "0") {
					destOrder["receiverProvince"] = order["receiverProvince"];
					destOrder["receiverCity"] = order["receiverCity"];
					destOrder["receiverDistrict"] = order["receiverDistrict"];
					destOrder["receiverAddress"] = order["receiverAddress"];
					destOrder["freighttype"] = 0;
				}
			}

			IHashObjectList tempList = new HashObjectList();

			//被合并的订单归并
			IHashObjectList destOrderList = (IHashObjectList)destOrder["details"];
			foreach (IHashObject item in destOrderList)
			{
				IHashObject newItem = item.Clone();
				tempList.Add(newItem);
				newItem["propdetail"] = ((IHashObject)item["propdetail"]).Clone();
			}

			IHashObjectList srcOrderList = (IHashObjectList)order["details"];
			foreach (IHashObject item in srcOrderList)
			{
				IHashObject newItem = item.Clone();
				tempList.Add(newItem);
				newItem["propdetail"] = ((IHashObject)item["propdetail"]).Clone();
			}

			// Fresh dlyorder values are needed because the source orders, kept in the result and
			// saved too, still carry the originals; the value is copied into propdetail so detail
			// and property rows stay paired.
			foreach (IHashObject item in tempList)
			{
				ulong newDlyOrder = DbHelper.NewCuid();

				item["vchcode"] = destOrder["vchcode"];
				item["dlyorder"] = newDlyOrder;

				IHashObject propdetial = (IHashObject)item["propdetail"];
				propdetial["dlyorder"] = item["dlyorder"];
			}

			destOrder["details"] = tempList;


		}

		/// <summary>
		/// Each order gets its own transaction; CheckOrderExist locks matching rows with FOR UPDATE
		/// and an order already stored is skipped. For a new order each line's propdetail goes into
		/// bakdly_eshoporder_send_detail and the line into bakdly_eshoporder_send, then the buyer
		/// is saved and the order row inserted. The nested details, propdetail and buyerInfo keys
		/// are removed before the inserts so each row holds only its own fields.
		/// </summary>
		private void SaveLocalOrderList(IHashObjectList sendOrderList)
		{
			foreach (IHashObject order in sendOrderList)
			{
				dbHelper.BeginTransaction();

				try {
					IHashObject oldOrder = CheckOrderExist(dbHelper, order);
					if (oldOrder == null) {
						foreach (IHashObject detail in (System.Collections.IList)order["details"]) {
							IHashObject propDetail = (IHashObject)detail["propdetail"];
							dbHelper.Insert("bakdly_eshoporder_send_detail", propDetail);
							detail.Remove("propdetail");
							dbHelper.Insert("bakdly_eshoporder_send", detail);
						}

						order.Remove("details");
						IHashObject buyerInfo = (IHashObject)order["buyerInfo"];
						SaveBuyer(buyerInfo);

						order.Remove("buyerInfo");
						dbHelper.Insert("dlyndx_eshoporder_send", order);
					}

					dbHelper.CommitTransaction();
				} catch {
					dbHelper.RollbackTransaction();
					throw;
				}
			}
		}

		private string GetTradeIds(DbHelper dbHelper, string[] tradeidStrs)
		{
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < tradeidStrs.Length; i++) {
				string paramName = "@tradeid" + i;
				dbHelper.AddParameter(paramName, tradeidStrs[i]);
				sb.Append(paramName + ",");
			}
			return sb.ToString().TrimEnd(',');
		}

		/// <summary>
		/// A single order counts as existing when a non-discarded row has its tradeid.
		/// string.Format only fills {0} in the merged query; the single-trade query has no
		/// placeholder and tradeids stays empty.
		/// </summary>
		private IHashObject CheckOrderExist(DbHelper dbHelper, IHashObject sendOrder)
		{
			string sql = string.Empty;
			string tradeids = string.Empty;
			if (sendOrder.GetValue<string>("tradeid").Contains(",")) {

				// For a merged parent, any of its source trades saved as a merge source of another
				// parent means the parent is already there.
				sql = "select * from dlyndx_eshoporder_send where profileid=@profileid and tradeid in ({0}) and discarded=0 and isMergeSrc=1 and mergedVchcode<>@vchcode for update";
				dbHelper.AddParameter("@vchcode", sendOrder["vchcode"]);
				string[] tradeidStr = ((IDictionary<string, object>)sendOrder)["tradeid"].ToString().Split(new char[]{','});
				tradeids = GetTradeIds(dbHelper, tradeidStr);
			}
			else {
				sql = "select * from dlyndx_eshoporder_send where profileid=@profileid and tradeid=@tradeid and discarded=0 for update";
				dbHelper.AddParameter("@tradeid", ((IDictionary<string, object>)sendOrder)["tradeid"].ToString());
			}
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			return dbHelper.SelectFirstRow(string.Format(sql, tradeids));
		}

		/// <summary>
		/// Copies the gateway's buyer fields into a hash object that travels with the order until
		/// SaveLocalOrderList hands it to SaveBuyer.
		/// </summary>
		private IHashObject BuildBuyerInfo(EShopOrder eshopOrder)
		{
			BuyerInfos taobaoBuyerInfo = eshopOrder.buyerInfos;

			IHashObject buyerInfo = new HashObject();

			buyerInfo["address"] = taobaoBuyerInfo.Address;
			buyerInfo["birthday"] = taobaoBuyerInfo.Birthday;
			buyerInfo["city"] = taobaoBuyerInfo.City;
			buyerInfo["contactor"] = taobaoBuyerInfo.Contactor;
			buyerInfo["credit"] = taobaoBuyerInfo.Credit;
			buyerInfo["district"] = taobaoBuyerInfo.District;
			buyerInfo["email"] = taobaoBuyerInfo.Email;
			buyerInfo["mobile"] = taobaoBuyerInfo.Mobile;
			buyerInfo["nick"] = taobaoBuyerInfo.Nick;
			buyerInfo["payaccount"] = taobaoBuyerInfo.PayAccount;
			buyerInfo["phone"] = taobaoBuyerInfo.Phone;
			buyerInfo["province"] = taobaoBuyerInfo.Province;
			buyerInfo["reputablycount"] = taobaoBuyerInfo.ReputablyCount;
			buyerInfo["reputablypercent"] = taobaoBuyerInfo.ReputablyPercent;
			buyerInfo["sex"] = taobaoBuyerInfo.Sex;
			buyerInfo["zipcode"] = taobaoBuyerInfo.ZipCode;

			return buyerInfo;
		}

		/// <summary>
		/// Finds the buyer by nick within the profile under a shared lock. A new buyer is inserted
		/// with buypower, pricesense, communicatelevel and isblack at 0, an empty comment and the
		/// email; an existing buyer only has contact, address, credit and reputation fields
		/// updated, so its email, zipcode, payaccount and rating fields keep their stored values.
		/// </summary>
		private void SaveBuyer(IHashObject buyerInfo)
		{
			dbHelper.AddParameter("@account", buyerInfo["nick"]);
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObject destBuyerInfo =
          dbHelper.SelectFirstRow(
          "select * from buyer where account = @account and profileid = @profileid lock in share mode");

			IHashObject localBuyerInfo = new HashObject ();

			localBuyerInfo ["account"] = buyerInfo ["nick"];
			localBuyerInfo ["contactor"] = buyerInfo ["contactor"];
			localBuyerInfo ["phone"] = buyerInfo ["phone"];
			localBuyerInfo ["mobile"] = buyerInfo ["mobile"];
			localBuyerInfo ["province"] = buyerInfo ["province"];
			localBuyerInfo ["city"] = buyerInfo ["city"];
			localBuyerInfo ["district"] = buyerInfo ["district"];
			localBuyerInfo ["address"] = buyerInfo ["address"];
			localBuyerInfo ["credit"] = buyerInfo ["credit"];
			localBuyerInfo ["reputablycount"] = buyerInfo ["reputablycount"];
			localBuyerInfo ["reputablypercent"] = buyerInfo ["reputablypercent"];
			localBuyerInfo ["zipcode"] = buyerInfo ["zipcode"];
			localBuyerInfo ["payaccount"] = buyerInfo ["payaccount"];
			localBuyerInfo ["profileid"] = AppUtils.GetProfileId ();

			if (destBuyerInfo == null) {
				localBuyerInfo ["buypower"] = 0;
				localBuyerInfo ["pricesense"] = 0;
				localBuyerInfo ["communicatelevel"] = 0;
				localBuyerInfo ["isblack"] = 0;
				localBuyerInfo ["comment"] = "";
				localBuyerInfo ["email"] = buyerInfo ["email"];

				dbHelper.Insert ("buyer",	localBuyerInfo);
			} else {
					string sqlUpdate = @"update buyer set 
                                    contactor = @contactor, phone = @phone, mobile=@mobile,
                                    province=@province,city=@city,district=@district,
                                    address=@address,credit=@credit,reputablycount=@reputablycount,
                                    reputablypercent=@reputablypercent 
                               where account = @account and profileid = @profileid";
				dbHelper.AddParameter("contactor", localBuyerInfo["contactor"]);
				dbHelper.AddParameter("phone", localBuyerInfo["phone"]);
				dbHelper.AddParameter("mobile", localBuyerInfo["mobile"]);
				dbHelper.AddParameter("province", localBuyerInfo["province"]);
				dbHelper.AddParameter("city", localBuyerInfo["city"]);
				dbHelper.AddParameter("district", localBuyerInfo["district"]);
				dbHelper.AddParameter("address", localBuyerInfo["address"]);
				dbHelper.AddParameter("credit", localBuyerInfo["credit"]);
				dbHelper.AddParameter("reputablycount", localBuyerInfo["reputablycount"]);
				dbHelper.AddParameter("reputablypercent", localBuyerInfo["reputablypercent"]);
				dbHelper.AddParameter("account", localBuyerInfo["account"]);
				dbHelper.AddParameter("profileid", localBuyerInfo["profileid"]);

				dbHelper.ExecuteNonQuerySQL(sqlUpdate);
			}
		}

		/// <summary>
		/// Component rows of one suite with product name, category and property flags; unit code 1
		/// takes the product's Unit1 with rate 1, other codes read name and rate from unitprice.
		/// </summary>
		private IHashObjectList LoadSuiteDetails(ulong suiteid)
		{
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@suiteid", suiteid);
			IHashObjectList suiteDetails = dbHelper.Select (@"select sd.*,p.FullName as pfullname,p.taobao_cid,
                        p.prop1_enabled, p.prop2_enabled, p.prop3_enabled,
                        if(sd.ucode = 1, p.Unit1, 
                           (select uname from unitprice where profileid=@profileid and 
                              ptypeid=sd.ptypeid and ucode=sd.ucode)
                        ) as ptypeunit,
                        if(sd.ucode = 1, 1, 
                           (select urate from unitprice where profileid=@profileid and 
                              ptypeid=sd.ptypeid and ucode=sd.ucode)
                        ) as urate 
                      from ptype_suitedetail sd
                      left join ptype p on sd.ptypeid=p.id
                      where sd.profileid=@profileid and suiteid=@suiteid;");
			return suiteDetails;
		}

		/// <summary>
		/// Sums qty * price of each component rounded to 4 places, and stores that value on the
		/// component as "total" for the split that follows; e.g. qty 2 at 3.5 gives 7.
		/// </summary>
		private decimal BuildSuiteTotal(IHashObjectList suiteDetails)
		{
			decimal suiteTotal = 0;
			foreach (IHashObject suiteDetail in suiteDetails)
			{
				decimal total = suiteDetail.GetValue<decimal>("qty") * suiteDetail.GetValue<decimal>("price");
				total = AppUtils.Round(total, 4);
				suiteTotal += total;

				suiteDetail["total"] = total;
			}

			return suiteTotal;
		}


		/// <summary>
		/// Expands one order line into one local line per suite component. A component's amount and
		/// mall fee are the line's split by its share of suiteTotal, each rounded to 2 places;
		/// components with pstatus 1 get zero amounts. Whatever the split leaves over, from
		/// rounding or zeroed components, is added to the last priced component. E.g. line total
		/// 100 with components worth 10 (pstatus 1) and 20 gives the second 66.67, then 33.33 more,
		/// ending at 100.
		/// </summary>
		private IHashObjectList BuildLocalOrderSuiteDetails(ulong eshopId, ulong ktypeId, ulong vchcode, EShopOrderDetail eshopDetail,
        string eshoppfullname, IHashObject relation, decimal qtyfactor, IHashObjectList manualOrderTids,
			IHashObjectList needReloadPtypes, IHashObjectList needEnablePropPtypes, out bool ignoreOrder, string tradeId)
		{
			ignoreOrder = false;

			IHashObjectList result = new HashObjectList();

			// qty is the ordered quantity times the factor from PreparePTypeParams; each
			// component's assqty is that times its own qty in the suite.
			decimal qty = eshopDetail.Qty * qtyfactor;
			decimal total = eshopDetail.Total;
			decimal mallfee = eshopDetail.Mallfee;

			ulong suiteid = relation.GetValue<ulong>("suiteid");
			IHashObjectList suiteDetails = LoadSuiteDetails(suiteid);

			decimal suiteTotal = BuildSuiteTotal(suiteDetails);

			IHashObject gift = null;
			decimal freeTotal = total;		//赠品金额
			decimal freeMallfee = mallfee;	//赠品手续费

			foreach (IHashObject suiteDetail in suiteDetails)
			{
				IHashObject localOrderDetail = new HashObject();
				result.Add(localOrderDetail);

				localOrderDetail["vchcode"] = vchcode;
				localOrderDetail["eshopid"] = eshopId;
				localOrderDetail["etypeid"] = 0;
				localOrderDetail["ktypeid"] = ktypeId;
				localOrderDetail["date"] = DateTime.Today;
				localOrderDetail["vchtype"] = 0;
				localOrderDetail["dlyorder"] = DbHelper.NewCuid();
				localOrderDetail["profileid"] = AppUtils.GetProfileId();
				localOrderDetail["comment"] = string.Empty;
				localOrderDetail["memo"] = string.Empty;
				localOrderDetail["discount"] = 1;
				localOrderDetail["pstatus"] = suiteDetail["pstatus"]; //超卖
				localOrderDetail["eshoppfullname"] = eshoppfullname;
				localOrderDetail["ptypeid"] = suiteDetail["ptypeid"];
				localOrderDetail["unit"] = suiteDetail["ucode"];
				decimal suit_qty = suiteDetail.GetValue<decimal>("qty");
				decimal suit_total = suiteDetail.GetValue<decimal>("total");
				bool pstatus = suiteDetail.GetValue<int>("pstatus") == 1;
				decimal urate = (decimal)suiteDetail["urate"];
				localOrderDetail["unitrate"] = urate;
				decimal assqty = qty * suit_qty; //辅助数量
				localOrderDetail["pstatus"] = pstatus;
				localOrderDetail["assqty"] = assqty;
				localOrderDetail["qty"] = AppUtils.Round(assqty * urate);
				localOrderDetail["buyermessage"] = eshopDetail.BuyerMessage;
				localOrderDetail["sellermemo"] = eshopDetail.SellerMemo;
				if (pstatus) {
					localOrderDetail["total"] = 0;
					localOrderDetail["assdpprice"] = 0;
					localOrderDetail["asstpprice"] = 0;
					localOrderDetail["dpprice"] = 0;
					localOrderDetail["tpprice"] = 0;
					localOrderDetail["dptotal"] = 0;
					localOrderDetail["tptotal"] = 0;
					localOrderDetail["mallfee"] = 0;
				}
				else {
					// A suite whose components are all worth 0 yields 0 here, and the whole amount
					// then lands on the last priced component below.
					decimal dptotal = suiteTotal == 0 ? 0 : AppUtils.Round(suit_total / suiteTotal * total, 2);          //平摊订单金额
					decimal localmallfee = suiteTotal == 0 ? 0 : AppUtils.Round(suit_total / suiteTotal * mallfee, 2);   //平摊网店手续费
					decimal dpprice = AppUtils.Round(dptotal / assqty);                 //辅助单价  = 平摊订单金额/辅助数量
					localOrderDetail["total"] = dptotal;
					localOrderDetail["mallfee"] = localmallfee;
					localOrderDetail["assdpprice"] = dpprice;
					localOrderDetail["asstpprice"] = dpprice;
					decimal tpprice = AppUtils.Round(dpprice / urate);                  //单价  =  辅助单价/单位率
					localOrderDetail["dpprice"] = tpprice;
					localOrderDetail["tpprice"] = tpprice;
					localOrderDetail["price"] = tpprice;
					localOrderDetail["dptotal"] = dptotal;
					localOrderDetail["tptotal"] = dptotal;

					freeTotal -= dptotal;
					freeMallfee -= localmallfee;
					gift = localOrderDetail;
				}


				// Only the main component gets a property row built from the order's SKU, which
				// may insert property values; the others get a row holding their prop enabled
				// flags. ignoreOrder ends as set by the last main component.
				if (suiteDetail.GetValue<bool>("ismain")) {
					localOrderDetail["propdetail"] = BuildLocalOrderPropDetail(eshopDetail, suiteDetail,
					localOrderDetail, manualOrderTids, needReloadPtypes, needEnablePropPtypes, out ignoreOrder, tradeId, eshopId);
				}
				else {
					IHashObject prop2 = new HashObject();
					prop2["dlyorder"] = localOrderDetail["dlyorder"];
					prop2["prop1"] = suiteDetail.GetValue<bool>("prop1_enabled");
					prop2["prop2"] = suiteDetail.GetValue<bool>("prop2_enabled");
					prop2["prop3"] = suiteDetail.GetValue<bool>("prop3_enabled");
					prop2["assqty"] = localOrderDetail["assqty"];
					prop2["qty"] = localOrderDetail["qty"];
					prop2["profileid"] = AppUtils.GetProfileId();
					localOrderDetail["propdetail"] = prop2;
				}
			}

			//赠品
			if (freeTotal != 0) {
				// CheckError is given gift == null, the case where an amount is left over but
				// every component had pstatus 1.
				AppUtils.CheckError(gift == null, "商品套餐不能全部是赠品！");

				decimal _total = gift.GetValue<decimal>("total") + freeTotal;
				decimal dpprice = AppUtils.Round(_total / gift.GetValue<decimal>("assqty"));
				gift["total"] = _total;
				gift["assdpprice"] = dpprice;
				gift["assprice"] = dpprice;
				gift["asstpprice"] = dpprice;
				decimal _tpprice = AppUtils.Round(dpprice / gift.GetValue<decimal>("unitrate"));
				gift["dpprice"] = _tpprice;
				gift["tpprice"] = _tpprice;
				gift["price"] = _tpprice;
				gift["dptotal"] = _total;
				gift["tptotal"] = _total;
			}

			// The mall fee remainder is likewise added to the last priced component.
			if (freeMallfee != 0) {
				decimal _mallfee = gift.GetValue<decimal>("mallfee") + freeMallfee;
				gift["mallfee"] = _mallfee;
			}
			return result;
		}

		/// <summary>
		/// Single-product line: the plain detail from BuildLocalOrderDetail plus its property row,
		/// whose checks set ignoreOrder.
		/// </summary>
		private IHashObject BuildLocalOrderPTypeDetail(ulong eshopId, ulong ktypeId, ulong vchcode, EShopOrderDetail eshopDetail,
        string eshoppfullname, IHashObject relation, decimal qtyfactor, IHashObjectList manualOrderTids,
				IHashObjectList needReloadPtypes, IHashObjectList needEnablePropPtypes, out bool ignoreOrder, string tradeId)
		{
			IHashObject result = BuildLocalOrderDetail(eshopId, ktypeId, vchcode, eshopDetail, eshoppfullname, relation, qtyfactor);

			//输入属性
			result["propdetail"] = BuildLocalOrderPropDetail(
				eshopDetail, relation, result,
				manualOrderTids, needReloadPtypes, needEnablePropPtypes, out ignoreOrder, tradeId, eshopId);
			return result;
		}

		/// <summary>
		/// Builds the property row paired with a local line by dlyorder, with prop1 to prop3 filled
		/// from the first SKU's items. When the line's category differs from the relation's,
		/// ignoreOrder is set: if the live item's category differs too, the relation is stale and
		/// the item goes to needReloadPtypes; if it matches, or the item cannot be fetched, the
		/// trade goes to manualOrderTids. Property values and product links are inserted when
		/// missing, inside the caller's transaction.
		/// </summary>
		private IHashObject BuildLocalOrderPropDetail(
        EShopOrderDetail eshopDetail,
		IHashObject relation, IHashObject detail, IHashObjectList manualOrderTids,
        IHashObjectList needReloadPtypes, IHashObjectList needEnablePropPtypes, out bool ignoreOrder,
        string tradeId, ulong eshopId)
		{

			IHashObject result = new HashObject();
			result["dlyorder"] = detail["dlyorder"];   //dlyorder
			result["prop1"] = 0;
			result["prop2"] = 0;
			result["prop3"] = 0;
			result["assqty"] = detail["assqty"];	//辅助数量
			result["qty"] = detail["qty"];			//基本数量
			result["profileid"] = AppUtils.GetProfileId();

			string taobaoCid = AppUtils.FetchValue<string>(relation, "taobao_cid");
			ignoreOrder = false;

			if (eshopDetail.PType.CID != taobaoCid) {
				ignoreOrder = true;

				string taobao_iid = AppUtils.FetchValue<string>(relation, "taobao_iid");
				EShopPType ptype = GetPtypeDigest(taobao_iid, eshopId);
				var cid = ptype != null ? ptype.CID : taobaoCid;

				if (cid != taobaoCid) {
					// ptype is non-null here, because a null ptype makes cid equal taobaoCid.
					IHashObject matchedIID = needReloadPtypes.Find("taobao_iid", ptype.IID);
					if (matchedIID == null) {
						matchedIID = new HashObject();
						matchedIID["taobao_iid"] = ptype.IID;
						matchedIID["pname"] = AppUtils.FetchValue<string>(relation, "pname");
						needReloadPtypes.Add(matchedIID);
					}
				}
				else {
					IHashObject matchedTid = manualOrderTids.Find("tid", tradeId);
					if (matchedTid == null) {
						matchedTid = new HashObject();
						matchedTid["tid"] = tradeId;
						manualOrderTids.Add(matchedTid);
					}
				}
			}

			if (eshopDetail.PType.Skus.Count > 0)
			{
				EShopPTypeSku sku = eshopDetail.PType.Skus[0];
				foreach (EShopPTypeSkuItem item in sku.Items)
				{
					ulong usedPropId = GetSysPropId(item.PID, eshopDetail.PType);	//获取使用中的属性Id
					if (usedPropId == 0) continue;

					// usedPropId selects which of the relation's prop1_enabled to prop3_enabled
					// flags applies, and later which of prop1 to prop3 receives the value.
					bool enabled = relation.GetValue<bool>(string.Format("prop{0}_enabled", usedPropId));	//此项属性是否启用维护

					// A property not enabled on the product sets ignoreOrder and is listed for
					// enabling, yet its value is still resolved and stored below.
					if (!enabled) {
						ignoreOrder = true;
						string propName = GetPropName(usedPropId);
						string pname = relation.GetValue<string>("pname");

						IHashObject pl = needEnablePropPtypes.Find("taobao_iid", eshopDetail.PType.IID);
						if (pl == null) {
							pl = new HashObject();
							pl["taobao_iid"] = eshopDetail.PType.IID;
							// The first listing of an item holds the product name and property
							// title; later properties of that item are appended comma-separated
							// unless already present.
							pl["props"] = string.Format("{0}     属性:  {1}", pname, propName);
							needEnablePropPtypes.Add(pl);
						}
						else {
							string props = pl["props"].ToString();
							if (!props.Contains(propName)) props = string.Format("{0},{1}", props, propName);
							pl["props"] = props;
						}
					}

					//属性值处理
					//ptypeprops和ptypepropvalue两张表都插
					//获取值
					ulong ptypeId = (ulong)detail["ptypeid"];

					// Throws when neither a product-specific nor a shared value exists for this
					// pid and vid.
					ulong propValueId = GetPropValue(ptypeId, item.PID, item.VID, eshopDetail.PType.Name);

					//保存
					if (!IsPTypePropValue(ptypeId, propValueId)) {

						// With an alias, a new product-specific value named by the alias is
						// created and its id replaces the one found above; without one, the
						// existing value is linked.
						if (!string.IsNullOrEmpty(item.VAlias)) {
							IHashObject addNewPropValue = new HashObject();
							propValueId = DbHelper.NewCuid();

							addNewPropValue["id"] = propValueId;
							addNewPropValue["ptypeid"] = ptypeId;
							addNewPropValue["propid"] = usedPropId;
							addNewPropValue["taobao_pid"] = item.PID;
							addNewPropValue["taobao_vid"] = item.VID;
							addNewPropValue["taobao_vname"] = item.VName;
							addNewPropValue["name"] = item.VAlias;
							addNewPropValue["profileid"] = AppUtils.GetProfileId();

							dbHelper.Insert("ptype_propvalue", addNewPropValue);
						}

						IHashObject addNewPType2PropValue = new HashObject();
						addNewPType2PropValue["id"] = DbHelper.NewCuid();
						addNewPType2PropValue["ptypeid"] = ptypeId;
						addNewPType2PropValue["propid"] = usedPropId;
						addNewPType2PropValue["profileid"] = AppUtils.GetProfileId();
						addNewPType2PropValue["value"] = propValueId;

						dbHelper.Insert("ptype_ptypepropvalues", addNewPType2PropValue);
					}

					string propKey = string.Format("prop{0}", usedPropId);
					// Writes the value id to prop1, prop2 or prop3 according to the system
					// property id.
					result[propKey] = propValueId;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the title of the property with the given id, used in the needEnablePropPtypes
		/// text.
		/// </summary>
		private string GetPropName(ulong propId)
		{

			string sql = "select title from ptype_prop where profileid=@profileid and id=@propid";
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@propid", propId);
			return dbHelper.ExecuteScalerSQL(sql).ToString();
		}

		/// <summary>
		/// Builds a single-product local line. Quantity and price are converted to the auxiliary
		/// unit by qtyfactor and then to the base unit by urate, e.g. 2 at 60 with qtyfactor 6
		/// gives assqty 12 at 10, and urate 2 then gives qty 24 at 5. Total and mall fee are copied
		/// from the order line unchanged.
		/// </summary>
		private static IHashObject BuildLocalOrderDetail(ulong eshopId, ulong ktypeId, ulong vchcode,
        EShopOrderDetail eshopDetail, string eshoppfullname, IHashObject relation, decimal qtyfactor)
		{
			IHashObject result = new HashObject();

			// For a product relation ptype_suiter_id holds the product id.
			result["ptypeid"] = relation.GetValue<ulong>("ptype_suiter_id");

			decimal assqty = AppUtils.Round(eshopDetail.Qty * qtyfactor);   //辅助数量
			decimal assprice = AppUtils.Round(eshopDetail.Price / qtyfactor);	//辅助价
			result["assqty"] = assqty;
			result["assprice"] = assprice;
			result["assdpprice"] = assprice;
			result["asstpprice"] = assprice;
			result["total"] = eshopDetail.Total;
			result["mallfee"] = eshopDetail.Mallfee;

			result["vchcode"] = vchcode;
			result["etypeid"] = 0;
			result["ktypeid"] = ktypeId;
			result["unit"] = relation.GetValue<int>("ucode");
			decimal urate = relation.GetValue<decimal>("urate");    //单位率
			decimal qty = AppUtils.Round(assqty * urate);		//基本数量
			decimal price = AppUtils.Round(assprice / urate);
			result["unitrate"] = urate;
			result["qty"] = qty;
			result["dpprice"] = price;
			result["tpprice"] = price;
			result["price"] = price;
			result["dptotal"] = eshopDetail.Total;
			result["tptotal"] = eshopDetail.Total;

			result["date"] = DateTime.Today;
			result["vchtype"] = 0;
			result["dlyorder"] = DbHelper.NewCuid();
			result["profileid"] = AppUtils.GetProfileId();
			result["comment"] = string.Empty;
			result["memo"] = string.Empty;
			result["discount"] = 1;
			result["pstatus"] = 0;
			result["tax"] = 0;
			result["taxtotal"] = 0;
			result["eshopid"] = eshopId;
			result["eshoppfullname"] = eshoppfullname;
			result["buyermessage"] = eshopDetail.BuyerMessage;
			result["sellermemo"] = eshopDetail.SellerMemo;
			return result;
		}

		/// <summary>
		/// Derives the relation key parts, display name and quantity factor from the line's SKU.
		/// Only a line with exactly one SKU is examined; otherwise the pid, vid and name lists stay
		/// empty, the name is the item name and the factor is 1. Unmapped items other than
		/// quantity-factor PIDs go into the pid and vid lists and the name; every item whose name
		/// lacks the suite word goes into the pname list.
		/// </summary>
		private void PreparePTypeParams(EShopOrderDetail eshopDetail, out string taobao_iid, out string taobao_pids, out string taobao_pnames, out string taobao_vids, out string eshoppfullname, out decimal qtyfactor)
		{
			
			taobao_iid = eshopDetail.PType.IID;
			taobao_pids = string.Empty;
			taobao_pnames = string.Empty;		//淘宝商品属性名称组合
			taobao_vids = string.Empty;			//淘宝商品属性组合
			eshoppfullname = eshopDetail.PType.Name;
			qtyfactor = 1;
			if (eshopDetail.PType.Skus.Count == 1)
			{
				var pids = new System.Text.StringBuilder();
				var pnames = new System.Text.StringBuilder();
				var vids = new System.Text.StringBuilder();
				EShopPTypeSku sku = eshopDetail.PType.Skus[0];
				foreach (EShopPTypeSkuItem item in sku.Items)
				{
					// An item is a quantity-factor property when its PID is in qtyFactorPids or
					// its name contains either fixed phrase.
					if (qtyFactorPids.ContainsKey(item.PID) ||
					   item.PName.Contains("买的多，价更低") ||
					   item.PName.Contains("买的多，便宜多")) { //过滤掉非辅助属性
						// For PID 2316740 or the first phrase the last character of the value is
						// dropped, e.g. "6X" gives 6, and the value 更多 gives 1; other factor
						// values drop the first character, e.g. "X6" gives 6. A value that does
						// not parse throws.
						if (item.PID.Equals("2316740") || item.PName.Contains("买的多，价更低")) {
							if (item.VName == "更多")
								qtyfactor = 1;
							else {
								var lengthInt = item.VName.Length - 1;
								qtyfactor = decimal.Parse(item.VName.Substring(0, lengthInt));
							}
						}
						else {
							try {
								qtyfactor = decimal.Parse(item.VName.Substring(1));//根据商品属性计算系数
							} catch (System.Exception exception) {
								throw exception;
							}
						}
					}

					// Mapped properties stay out of the key because their values go into prop1 to
					// prop3; unmapped ones identify the variant, e.g. item "Tee" with unmapped
					// alias "Red" becomes "Tee_Red".
					ulong sysPropId = GetSysPropId(item.PID, eshopDetail.PType);
					if (sysPropId == 0) {
						if (qtyFactorPids.ContainsKey(item.PID)) {	//这部分属性是网上超卖属性
							continue;
						}

						if (pids.Length > 0) {
							pids.Append(',');
							vids.Append(',');
						}
						pids.Append(item.PID);
						vids.Append(item.VID);

						if (!string.IsNullOrEmpty(item.VAlias)) eshoppfullname = eshoppfullname + "_" + item.VAlias;
						else eshoppfullname = eshoppfullname + "_" + item.VName;
					}
					if (item.PName.Contains("套餐")) { //过滤掉套餐名称
						continue;
					}      
					if (pnames.Length > 0) pnames.Append(',');
					pnames.Append(item.PName);
				}

				taobao_pids = pids.ToString();
				taobao_pnames = pnames.ToString();
				taobao_vids = vids.ToString();
			}
		}

		/// <summary>
		/// Creates the order row with a new vchcode and number, status fields at 0 and the buyer's
		/// receiver fields. freighttype is 1 when the province is empty, which MergeToOrder uses to
		/// take another order's address.
		/// </summary>
		private IHashObject BuildLocalOrderMain(ulong eshopId, ulong ktypeId, ulong profileId, EShopOrder eshopOrder)
		{
			IHashObject result = new HashObject();
			result["vchcode"] = DbHelper.NewCuid();
			result["eshopid"] = eshopId;

			result["tradeid"] = eshopOrder.TradeId;
			result["createtime"] = eshopOrder.TradeCreateTime;
			result["Date"] = DateTime.Today;
			result["number"] = Narnia.Bill.BillUtils.GetAutoVchNumber(Narnia.Bill.BillType.DLYORDER);
			result["createtype"] = 0;
			result["sendtype"] = 0;
			result["isMergeSrc"] = 0;
			result["mergedVchcode"] = 0;
			result["sendstatus"] = 0;
			result["discarded"] = 0;
			result["discardremark"] = string.Empty;
			result["locked"] = 0;
			result["lockedremark"] = string.Empty;

			result["total"] = eshopOrder.Total;
			result["mallfee"] = eshopOrder.Mallfee;
			result["customershopaccount"] = eshopOrder.CustomerShopAccount;
			result["receiver"] = eshopOrder.CustomerReceiver;
			result["receiverProvince"] = eshopOrder.CustomerReceiverProvince;
			result["receiverCity"] = eshopOrder.CustomerReceiverCity;
			result["receiverDistrict"] = eshopOrder.CustomerReceiverDistrict;
			result["receiverAddress"] = eshopOrder.CustomerReceiverAddress;
			result["receiverPhone"] = eshopOrder.CustomerReceiverPhone;
			result["receiverMobile"] = eshopOrder.CustomerReceiverMobile;
			result["receiverZipcode"] = eshopOrder.CustomerReceiverZipcode;
			result["customerfreightfee"] = eshopOrder.CustomerFreightFee;
			result["freightBTypeId"] = 0;
			result["freightBillNo"] = string.Empty;
			result["freightFee"] = 0;
			result["expressPrinted"] = 0;
			result["senddate"] = null;
			result["sendetypeid"] = 0;
			result["sendremark"] = string.Empty;
			result["weight"] = 0;
			result["freightfeesettled"] = 0;
			result["freightfeevchcode"] = 0;
			result["freightfeesettledate"] = null;
			result["summary"] = string.Empty;
			result["comment"] = string.Empty;
			result["etypeid"] = 0;
			result["ktypeid"] = ktypeId;
			result["profileid"] = profileId;
			result["sellerflag"] = eshopOrder.SellerFlag;
			result["checkGoodsPersonId"] = 0;
			// Status text outside the known list maps to 0.
			result["tradestatus"] = GetTradeStatusId(eshopOrder.TradeStatus);

			result["ismerged"] = false;

			result["freighttype"] = (string.IsNullOrEmpty(eshopOrder.CustomerReceiverProvince)) ? 1 : 0;
			result["customerShippingType"] = eshopOrder.EhippingType;
			result["iscod"] = eshopOrder.IsCod;

			result["buyermessage"] = eshopOrder.BuyerMessage;
			result["sellermemo"] = eshopOrder.SellerMemo;

			// result is new here, so hasmemo starts at 0 and becomes 1 when the order has a seller
			// memo or buyer message.
			if (!result.ContainsKey("hasmemo")) result["hasmemo"] = 0;
			if ((!string.IsNullOrEmpty(eshopOrder.SellerMemo) || !string.IsNullOrEmpty(eshopOrder.BuyerMessage))
				&& !result.GetValue<bool>("hasmemo")) result["hasmemo"] = 1;
			return result;
		}

		/// <summary>
		/// Returns the shop's shopktypeid, or 0 when the shop row is missing.
		/// </summary>
		private ulong GetKtypeId(ulong eshopId)
		{

			string sql = "select shopktypeid from eshop where profileid=@profileid and id=@eshopid";
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@eshopid", eshopId);

			object obj = dbHelper.ExecuteScalerSQL(sql);
			if (obj == null) return 0;

			return ulong.Parse(obj.ToString());
		}

		/// <summary>
		/// Fetches the live item by id through a gateway signed in with the shop's session; null
		/// when the gateway returns nothing.
		/// </summary>
		public EShopPType GetPtypeDigest(string num_iid, ulong eshopId)
		{
			var api = new TaobaoGateway();
			IHashObject shopInfo = EShopUtils.GetTaobaoSessionInfo(dbHelper, eshopId);
			api.TaobaoAccount = shopInfo.GetValue<string>("shopaccount");
			api.TaobaoSessionKey = shopInfo.GetValue<string>("taobao_sessionkey");
			List<EShopPType> list = api.DownloadSingelPType(num_iid, api.TaobaoAccount);

			if (list.Count > 0) return list[0];
			else return null;
		}

		/// <summary>
		/// Fetches orders between the dates with the given status, passing FilterOrders as the
		/// filter delegate that drops trades already saved.
		/// </summary>
		public List<EShopOrder> DownloadEShopOrders(ulong eshopId, DateTime beginDate, DateTime endDate, string orderStatus)
		{
			List<EShopOrder> result = null;
			try {
				var api = new TaobaoGateway();
				IHashObject shopInfo = EShopUtils.GetTaobaoSessionInfo(dbHelper, eshopId);
				api.TaobaoAccount = shopInfo.GetValue<string>("shopaccount");
				api.TaobaoSessionKey = shopInfo.GetValue<string>("taobao_sessionkey");
				result = api.DownloadOrders(beginDate.ToString(), endDate.ToString(), orderStatus, new TaobaoOrdersAccessor.FilterEShopOrderHandler(FilterOrders));
			} catch (System.Exception) {
				throw;
			}
			return result;
		}

		/// <summary>
		/// Maps a Taobao pid within the item's category to a system property id, 0 when unmapped.
		/// The first call caches all ptype_taobaovalue rows keyed "cid:pid", e.g. cid 50 and pid 20
		/// give "50:20". If the profile has no rows, 0 is returned without caching, so later calls
		/// query again; if the first row's propid is 0, DownLoadTaobaoPtypesHelper.SetPropId runs
		/// before the rows are read.
		/// </summary>
		private ulong GetSysPropId(string pid, EShopPType ptype)
		{
			string sql = string.Empty;
			if (taobaoProps == null) {	//缓存taobaoprops

				sql = "select propid from ptype_taobaovalue where profileid=@profileid limit 1";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				object propIdObj = dbHelper.ExecuteScalerSQL(sql);

				if (propIdObj == null) return 0;
				if ((ulong)propIdObj == 0) {
					DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);
					helper.SetPropId();
				}

				sql = "select taobao_cid, taobao_pid, propid from ptype_taobaovalue where profileid=@profileid";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				taobaoProps = dbHelper.Select(sql);

				foreach (IHashObject prop2TaobaoProp in taobaoProps) {
					prop2TaobaoProp["findkey"] = string.Format("{0}:{1}", prop2TaobaoProp["taobao_cid"], prop2TaobaoProp["taobao_pid"]);
				}
			}

			string cadidateFindKey = string.Format("{0}:{1}", ptype.CID, pid);
			IHashObject matchedProp2TaobaoProp = taobaoProps.Find("findkey", cadidateFindKey);
			if (matchedProp2TaobaoProp == null) return 0;

			return (ulong)matchedProp2TaobaoProp["propid"];
		}

		/// <summary>
		/// Looks first for a value of this pid and vid owned by the product, then for a shared one
		/// stored with ptypeid 0, and throws with the item name when neither exists. The parameters
		/// are added again before the fallback query, as each statement here gets its own.
		/// </summary>
		private ulong GetPropValue(ulong ptypeId, string taobao_pid, string taobao_vid, string pfullname)
		{
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@ptypeid", ptypeId);
			dbHelper.AddParameter("@taobao_pid", taobao_pid);
			dbHelper.AddParameter("@taobao_vid", taobao_vid);

			IHashObject valueMatchedPtype =
          dbHelper.SelectFirstRow(@"select id,name from ptype_propvalue 
                                  where profileid=@profileid and 
                                    taobao_pid=@taobao_pid and taobao_vid=@taobao_vid and 
                                   ptypeid=@ptypeid");

			if (valueMatchedPtype != null) return (ulong)valueMatchedPtype["id"];
			else {
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				dbHelper.AddParameter("@taobao_pid", taobao_pid);
				dbHelper.AddParameter("@taobao_vid", taobao_vid);

				valueMatchedPtype =
          dbHelper.SelectFirstRow(@"select id,name from ptype_propvalue 
                                  where profileid=@profileid and 
                                    taobao_pid=@taobao_pid and taobao_vid=@taobao_vid and 
                                   ptypeid=0");
				if (valueMatchedPtype == null)
					throw new Exception (string.Format("网店商品【{0}】相关类目属性未找到,请联系示例软件公司客服人员帮您解决! 电话:000-00000000-0", pfullname));
				return (ulong)valueMatchedPtype["id"];
			}
		}

		/// <summary>
		/// True when the product is already linked to the value id in ptype_ptypepropvalues; the
		/// query yields 1 for a found row.
		/// </summary>
		private bool IsPTypePropValue(ulong ptypeId, ulong value)
		{
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@ptypeid", ptypeId);
			dbHelper.AddParameter("@value", value);
			int count = dbHelper.ExecuteIntSQL(@"select ifnull(1, 0) from ptype_ptypepropvalues 
                      where profileid=@profileid and 
                        ptypeid=@ptypeid and value=@value
                      limit 1");
			return count == 1;
		}

		/// <summary>
		/// The key format shared by cached relations, notLoadPtypes entries and LoadRelation
		/// lookups.
		/// </summary>
		private string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
		{
			return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
		}

		/// <summary>
		/// Searches the cache when LoadRelations has run, otherwise queries by the three key parts
		/// and takes the first row; both paths return null on a miss.
		/// </summary>
		private IHashObject LoadRelation(string taobao_iid, string taobao_pids, string taobao_vids)
		{

			if (relations != null) {	//缓存关联表
				string key = GetTaobaoItemKey(taobao_iid, taobao_pids, taobao_vids);
				return relations.Find("taobao_item_key", key);
			}
			else {
				dbHelper.AddParameter("@taobao_iid", taobao_iid);
				dbHelper.AddParameter("@taobao_pids", taobao_pids);
				dbHelper.AddParameter("@taobao_vids", taobao_vids);

				string sql = @" and taobao_iid=@taobao_iid and 
                   taobao_pids=@taobao_pids and taobao_vids=@taobao_vids ";

				IHashObjectList result = LoadPTypeRelations(dbHelper, sql);
				if (result.Count == 0) return null;
				return result[0];
			}
		}

		/// <summary>
		/// Returns the category row from the cache when it is filled, otherwise the first distinct
		/// cid stored for the item id, a query that uses only iid.
		/// </summary>
		private IHashObject LoadCid(string cid, string iid)
		{
			if (cids != null) {
				return cids.Find("cid", long.Parse(cid));
			}
			else {
				return LoadCidsFromDb(iid);
			}
		}

		private void LoadCids()
		{
			if (cids != null) return;
			LoadCidsFromDb();
		}

		private void LoadCidsFromDb() {
			string sql = "select distinct taobao_cid as cid from ptype_relation where profileid=@profileid ";

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			cids = dbHelper.Select(sql);
		}

		private IHashObject LoadCidsFromDb(string iid) {
			string sql = "select  distinct taobao_cid as cid from ptype_relation where profileid=@profileid and taobao_iid=@iid";
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@iid", iid);
			return dbHelper.SelectFirstRow(sql);
		}

		/// <summary>
		/// Loads the relation cache at most once per helper instance.
		/// </summary>
		private void LoadRelations() {
			if (relations != null) return;
			LoadRelationsFromDb();
		}

		/// <summary>
		/// Tags each relation with the "iid_pids_vids" key that LoadRelation searches for.
		/// </summary>
		private void LoadRelationsFromDb()
		{
			relations = LoadPTypeRelations(dbHelper, "");
			foreach (IHashObject item in relations) {
				string taobao_iid = item.GetValue<string>("taobao_iid");
				string taobao_pids = item.GetValue<string>("taobao_pids");
				string taobao_vids = item.GetValue<string>("taobao_vids");
				item["taobao_item_key"] = string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
			}
		}

		/// <summary>
		/// Reads the profile's relations with computed columns: linktype 1 and the product id in
		/// ptype_suiter_id for a product relation, linktype 2 and the suite id otherwise; pname
		/// from product or suite; urate 1 for unit code 1 and for suites. elseCondition is appended
		/// verbatim after the WHERE clause, so it must begin with " and" and its parameters must
		/// already be added.
		/// </summary>
		public IHashObjectList LoadPTypeRelations(DbHelper dbHelper, string elseCondition)
		{
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			string sql = @"select 
                   r.*,es.fullname eshopname,
                   if(r.ptypeid != 0, 1, 2) as linktype,
                   if(r.ptypeid != 0, r.ptypeid, r.suiteid) as ptype_suiter_id, 
                   IFNULL(p.fullname, s.name) as pname,
                   if(r.ptypeid != 0, if(r.ucode=1, p.unit1, u.uname), '') as ptypeunit,
                   cast(if(r.ptypeid != 0, if(r.ucode=1, 1, u.urate), 1) as decimal(18,4)) as urate,
                   ifnull(p.prop1_enabled, 0) prop1_enabled, 
                   ifnull(p.prop2_enabled, 0) prop2_enabled,
                   ifnull(p.prop3_enabled, 0) prop3_enabled,
                   1 as allowset
                 from ptype_relation r
                   left join ptype p on r.ptypeid=p.id
                   left join ptype_suite s on r.suiteid=s.id
                   left join unitprice u on u.ptypeid=r.ptypeid and r.ucode=u.ucode
                   left join eshop es on r.eshopid = es.id
                 where r.profileid=@profileid ";
			// Turns every single quote into a double quote, so the empty '' used for suites is
			// sent as "".
			sql = sql.Replace('\'', '"');
			if (!string.IsNullOrEmpty(elseCondition)) sql += elseCondition;
			return dbHelper.Select(sql);
		}

		/// <summary>
		/// Maps status text to ids 1 to 5; both closed statuses share 5 and anything else gives 0.
		/// </summary>
		private int GetTradeStatusId(string status)
		{
			int id = 0;
			switch (status) {
			case "WAIT_BUYER_PAY":
					id = 1;
					break;
				case "WAIT_SELLER_SEND_GOODS":
					id = 	2;
					break;
				case "WAIT_BUYER_CONFIRM_GOODS":
					id = 3;
					break;
				case "TRADE_FINISHED":
					id = 4;
					break;
				case "TRADE_CLOSED":
					id = 5;
					break;
				case "TRADE_CLOSED_BY_TAOBAO":
					id = 5;
					break;
			}
			return id;
		}
		/// <summary>
		/// Reverse mapping for download requests: 5 asks for ALL_CLOSED, and ids outside 1 to 5
		/// give null.
		/// </summary>
		private string GetTradeStatus(int statusId) {
			string statusstr = null;
			switch (statusId) {
			case 1:
					statusstr = "WAIT_BUYER_PAY";
					break;
				case 2:
					statusstr = "WAIT_SELLER_SEND_GOODS";
					break;
				case 3:
					statusstr = "WAIT_BUYER_CONFIRM_GOODS";
					break;
				case 4:
					statusstr = "TRADE_FINISHED";
					break;
				case 5:
					statusstr = "ALL_CLOSED";
					break;
			}
			return statusstr;
		}
		/// <summary>
		/// Called with the fetched orders and the date strings; removes every order whose tradeid
		/// matches a non-discarded saved row created in the range with isMergeSrc 0 or 1 and
		/// sendStatus 0, 1, 5, 10 or 100. The walk runs backwards so RemoveAt does not skip the
		/// element after a removal.
		/// </summary>
		private void FilterOrders(List<EShopOrder> list, string beginDate, string endDate)
		{
			if (list.Count == 0) return;

			//过滤不需要下载的订单
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@begindate", beginDate);
			dbHelper.AddParameter("@enddate", endDate);

			IHashObjectList dbOrders = dbHelper.Select(@"select tradeid from dlyndx_eshoporder_send 
                  where profileid=@profileid and isMergeSrc in (0, 1) and sendStatus in (0,1,5,10,100) and createtime between @begindate and @enddate and discarded=0");

			for (int i = list.Count - 1; i >= 0; i--) {
				EShopOrder order = list[i];
				if (dbOrders.Find("tradeid", order.TradeId) != null) list.RemoveAt(i);
			}
		}
	}
}
