/*
 * Downloads sold trades for one shop from the Taobao TOP API and turns them into EShopOrder
 * records. DownloadEShopOrders runs fixed stages: count pages of 100, fetch each page through a
 * TaskDispatcher into the inherited tempTaoBaoData keyed by tid, let the caller filter the slim
 * list, then refetch full details for the trades that remain. The last stage builds orders with
 * prorated line totals, refunds and buyer data. Worker callbacks always report success and push
 * their exceptions into the inherited errors list. After building, the first collected error is
 * rethrown, and an "Invalid session" message is turned into a re-authorization error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Logging;
using Carpa.Data.Entity;
using Narnia.Common;
using Narnia.EShop.ApiDownloder;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Taobao.Top.Api;
using Taobao.Top.Api.Security;

namespace Narnia.EShop
{
	public class TaobaoOrdersAccessor : TaobaoAccessor
	{
		/// <summary>
		/// The handler receives the slim list, in which only TradeId and TradeStatus are set. Any
		/// entries it removes are left out of the detail download, because that stage iterates the
		/// same list.
		/// </summary>
		public delegate void FilterEShopOrderHandler(List<EShopOrder> list, string beginDate, string endDate);
		public TaobaoOrdersAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret
            , string eshopAccount, string sessionKey)
			: base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
		{
		}

		public List<EShopOrder> DownloadEShopOrders(string begindate, string enddate, string status, FilterEShopOrderHandler filterHandler)
		{
			try
			{
				// Errors left over from a previous run are cleared here; otherwise they would be
				// rethrown at the end of this one.
				errors.Clear();
				
				//统计需要执行下载的任务数目
				int taskCount = GetDowloadOrdersTaskCount(begindate, enddate, status);

                DateTime start = DateTime.Now;
				//根据统计结果分页开启下载线程
				List<EShopOrder> tradelist = DownloadOrders(begindate, enddate, status, taskCount);

                var timespan = DateTime.Now - start;

                //顾客ERP设置
                filterHandler.Invoke(tradelist, begindate, enddate);
                start = DateTime.Now;

				//下载订单详情
				List<Trade> list = DowloadOrderDetails(tradelist);

				timespan = DateTime.Now - start;
		
				//整理订单数据
				List<EShopOrder> result = BuildTradeList(list);

				//亲，除非断网，否则订单下载请不要半途而废
				if (errors.Count > 0) throw (Exception)errors[0];

				return result;
			}
			catch (Exception ex)
			{
				// The re-authorization message is passed to AppUtils.CheckError only when the text
				// contains "Invalid session". In every case, throw then rethrows the original
				// exception with its stack.
				AppUtils.CheckError(ex.Message.ToString().Contains("Invalid session"),
					"淘宝授权信息失效，请重新授权！");

				throw;
			}
		}

		public bool CheckOrderExist(string tradeid)
		{
			// An empty id returns false without calling the API, and a non-numeric id makes
			// long.Parse throw.
			if (string.IsNullOrEmpty(tradeid )) return false;

			global::Taobao.Top.Api.Request.TradeGetRequest req = new TradeGetRequest();
			req.Fields = "tid";
			req.Tid = long.Parse(tradeid);
			
			Trade trade = topClient.TradeGet(req, SessionKey);
			return (trade == null)?false:true;
		}

		#region 订单统计
		private int GetDowloadOrdersTaskCount(string begindate, string enddate, string status)
		{

			TradesSoldGetRequest req = new TradesSoldGetRequest();
			global::Taobao.Top.Api.Domain.Trade trade = new global::Taobao.Top.Api.Domain.Trade();

			req.Fields = "tid";
			// Only TotalResults is needed, so the request asks for a single tid per page.
			req.PageSize = 1;
			req.StartCreated = Convert.ToDateTime(begindate);
			req.EndCreated = Convert.ToDateTime(enddate);
			req.Status = status;

			PageList<Trade> total = topClient.TradesSoldGet(req, SessionKey);
			int number = 0;
			// This is ceiling division by the page size of 100. For example, 250 results give 3
			// pages, 200 give 2, and 0 give 0, in which case no download tasks are created.
			if (total.TotalResults % 100 > 0)
			{
				number = Convert.ToInt32(total.TotalResults) / 100 + 1;
			}
			else
			{
				number = Convert.ToInt32(total.TotalResults) / 100;
			}
			return number;
		}
		#endregion

		#region 下载订单信息
		private List<EShopOrder> DownloadOrders(string begindate, string enddate, string status, int count)
		{
			ArrayList tasks = new ArrayList();
			// Page numbers start at 1, so i runs from 1 up to and including count.
			for (int i = 1; i <= count; i++)
			{
				TaskParam param = new TaskParam();
				param.tempData = status;//附加信息
				param.requestParam = new TradesSoldGetRequest()
				{
					Fields = @"seller_nick, buyer_nick, title, type, created, tid, seller_rate, buyer_rate, status, 
                               payment, discount_fee, adjust_fee, post_fee, total_fee, pay_time, end_time, 
                               received_payment, commission_fee, pic_path, num_iid, 
                               num, price, shipping_type, receiver_name, receiver_state, receiver_city, receiver_district, 
                               receiver_address, receiver_zip, receiver_mobile, receiver_phone,
                               orders.title, orders.pic_path, orders.price, orders.num, orders.refund_status, 
                               orders.status, orders.oid, orders.total_fee, orders.payment, orders.num_iid,orders.sku_properties_name,
                               orders.buyer_rate, orders.seller_rate, orders.outer_iid,orders.sku_id,
                               orders.outer_sku_id, orders.refund_id, orders.seller_type",

					StartCreated = Convert.ToDateTime(begindate),
					EndCreated = Convert.ToDateTime(enddate),
					Status = status,
					PageNo = i,
					PageSize = 100//最大支持100
				};
				tasks.Add(param);
			}

			if (tasks.Count > 0)
			{
				TaskDispatcher task = new TaskDispatcher(new TaskHandler(TheradDownOrders), tasks.ToArray());
				task.Execute();
			}
			//精简成EShopOrder临时数据
			List<EShopOrder> list = new List<EShopOrder>();
			// Only the tid and status are copied out. Full trade data is fetched again after
			// filtering.
			foreach (Trade t in tempTaoBaoData.Values)
			{
				EShopOrder order = new EShopOrder();
				order.TradeId = t.Tid.ToString();
				order.TradeStatus = t.Status;
				list.Add(order);
			}
			return list;
		}


		private bool TheradDownOrders(object task)
		{
			try
			{
				TaskParam tp = (TaskParam)task;
				TradesSoldGetRequest req = (TradesSoldGetRequest)tp.requestParam;

				PageList<Trade> trade = topClient.TradesSoldGet(req, SessionKey);

				string status = tp.tempData.ToString();//附加信息
				string curStatus = String.Empty;
                
				foreach (Trade t in trade.Content)
				{
                    tempTaoBaoData.Add(t.Tid, t);
				}

				return true;
			}
			catch (Exception ex)
			{
                // The exception is logged and recorded, but the task still returns true. The
                // failure surfaces only when DownloadEShopOrders rethrows errors[0].
                Carpa.Logging.Log.Info(ex);
				errors.Add(ex);
				return true;
			}
		}
		#endregion

		#region 下载订单详细
		private List<Trade> DowloadOrderDetails(List<EShopOrder> tradeList)
		{
			List<Trade> list = new List<Trade>();
			ArrayList tasks = new ArrayList();
			// Clearing here makes the full-info trades replace the page summaries. The ids are
			// already held in tradeList.
			tempTaoBaoData.Clear();

			// One full-info request is made per trade that survived the filter.
			for (int i = 0; i < tradeList.Count; i++)
			{
				TaskParam param = new TaskParam();
				param.requestParam = new TradeFullinfoGetRequest()
				{
					Fields = @"seller_nick, buyer_nick, title, type, created, sid, tid, seller_rate, buyer_rate, status, payment, discount_fee, adjust_fee, post_fee, total_fee, pay_time, end_time, modified, consign_time, buyer_obtain_point_fee, point_fee, real_point_fee, received_payment, commission_fee, buyer_memo, seller_memo, alipay_no, buyer_message, pic_path, iid, num, price, buyer_alipay_no, receiver_name, receiver_state, receiver_city, receiver_district, receiver_address, receiver_zip, receiver_mobile, receiver_phone, buyer_email, seller_alipay_no, seller_mobile, seller_phone, seller_name, seller_email, available_confirm_fee, has_post_fee, timeout_action_time, snapshot_url, cod_fee, cod_status, shipping_type, trade_memo, is_3D,buyer_flag,seller_flag ,orders, cid",
					Tid = Convert.ToInt64(tradeList[i].TradeId)
				};
				tasks.Add(param);
			}

			if (tasks.Count > 0)
			{
				TaskDispatcher task = new TaskDispatcher(new TaskHandler(ThreadDownOrderDetails), tasks.ToArray());
				task.Execute();
			}
            
			foreach (var t in tempTaoBaoData.Values)
			{
				list.Add((global::Taobao.Top.Api.Domain.Trade)t);
			}

			return list;
		}

		private bool ThreadDownOrderDetails(object task)
		{
			try
			{
				TaskParam tp = (TaskParam)task;
				TradeFullinfoGetRequest req = (TradeFullinfoGetRequest)tp.requestParam;
                
				Trade d = topClient.TradeFullinfoGet(req, SessionKey);
                tempTaoBaoData.Add(d.Tid, d);

				return true;
			}
			catch (Exception ex)
			{
				// Unlike TheradDownOrders, this worker records the exception without logging it.
				errors.Add(ex);
				return true;
			}
		}
		#endregion

		#region 下里类目及类目属性相关信息
		private Dictionary<string, List<EShopPTypeProp>> DownloadTaobaoCatProps(string[] cids)
		{
			// Delegates to a TaobaoCatPropsAccessor built from the same gateway, keys, nick and
			// session.
			TaobaoCatPropsAccessor accessor = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, VisitorNick, SessionKey);
			return accessor.DownloadTaobaoCatProps(cids);
		}
		#endregion

		private List<EShopOrder> BuildTradeList(List<Trade> list)
		{
			List<EShopOrder> elist = new List<EShopOrder>();
			foreach (Trade t in list)
			{
                try
                {
                EShopOrder em = new EShopOrder();
                em.EShopAccount = VisitorNick;
                em.CustomerShopAccount = t.BuyerNick;
                // SellerType comes from the first order. A trade with no orders throws here, and
                // the catch below records that trade in errors.
                em.SellerType = t.Orders[0].SellerType;
                bool isxg = false;
                // tradeTotal is payment minus postage and cash-on-delivery fee. For example,
                // Payment 110, PostFee 10 and a null CodFee give 100.
                decimal tradeTotal = decimal.Parse(t.Payment) - decimal.Parse(t.PostFee) 
					- (t.CodFee==null?0:decimal.Parse(t.CodFee));
                EShopOrderDetail emx = null;

				decimal temptotal = 0;
				decimal xcValue = 0;

				for (int i = t.Orders.Count - 1; i >= 0; i--)
				{
					global::Taobao.Top.Api.Domain.Order order = t.Orders[i];
					//计算退款
					if (order.RefundStatus.ToLower() == "success")
					{
						// Lists refunds for this buyer and keeps the last one whose tid and oid
						// match. The order's payment becomes that refund's payment, and the
						// refunded amount is taken off tradeTotal; with no match, the payment
						// becomes 0.
						RefundsReceiveGetRequest refundreq = new RefundsReceiveGetRequest();
						refundreq.BuyerNick = t.BuyerNick;
						refundreq.Fields = "refund_id,tid,oid,refund_fee,total_fee,payment";
						PageList<Refund> refund = topClient.RefundsReceiveGet(refundreq, SessionKey);

						decimal payment = 0;
						decimal refundfee = 0;
						foreach (Refund d in refund.Content)
						{
							if (d.Tid == t.Tid && d.Oid == order.Oid)
							{
								payment = Convert.ToDecimal(d.Payment);
								refundfee = Convert.ToDecimal(d.RefundFee);
							}
						}

						order.Payment = payment.ToString();
						tradeTotal -= refundfee;
					}

					decimal payv = 0;

                    // With a single order, postage is included in that order's payment, so it is
                    // subtracted to match tradeTotal. With several orders, each payment is used as
                    // is.
                    if (t.Orders.Count == 1)
                        payv = decimal.Parse(order.Payment) - decimal.Parse(t.PostFee);
                    else
                        payv = decimal.Parse(order.Payment);

					// Orders closed by Taobao are left out of the sum that is compared against
					// tradeTotal.
					if (order.Status != "TRADE_CLOSED_BY_TAOBAO")
					{
						temptotal += payv;		
					}
				}

				// A mismatch switches on proportional scaling, and xcValue starts at tradeTotal to
				// track what the scaled lines have not yet covered.
				if (tradeTotal != temptotal)
				{
					isxg = true;
					xcValue = tradeTotal;
				}


                int nindex = 0;
				em.Details = new List<EShopOrderDetail>(); ;
				foreach (global::Taobao.Top.Api.Domain.Order order in t.Orders)
				{
                    decimal payv = Convert.ToDecimal(order.Payment);
                    if (t.Orders.Count == 1)
                        payv -= Convert.ToDecimal(t.PostFee);

                    // Closed-by-Taobao lines and lines with no positive amount produce no detail.
                    if (order.Status == "TRADE_CLOSED_BY_TAOBAO" || payv <= 0)
                        continue;

                    EShopOrderDetail em2 = new EShopOrderDetail();
                    em2.PType = this.GetPTypeInfo( order);
					em2.Qty = (decimal)order.Num;
                    if (t.Orders.Count == 1)
                        em2.Total = Convert.ToDecimal(order.Payment) - Convert.ToDecimal(t.PostFee);
                    else
                        em2.Total = Convert.ToDecimal(order.Payment);

					if (isxg)
					{
                        // Each line is scaled to its share of tradeTotal. For example, three lines
                        // of 30 with tradeTotal 100 become 33.33 each, leaving xcValue at 0.01 for
                        // the last scaled line.
                        em2.Total = AppUtils.Round(em2.Total * tradeTotal / temptotal, 2);
                        xcValue -= em2.Total;
                        emx = em2;
					}


					// Num of 0 would throw DivideByZeroException here, and the catch records that
					// trade in errors.
					em2.Price = Math.Round(Convert.ToDecimal(em2.Total / (decimal)order.Num), 4);

					//订单备注剥离到订单中
                    if (nindex == 0)
                    {
                        // Only the first emitted detail carries the trade memo and buyer message,
                        // because nindex counts only lines that were not skipped.
                        em2.SellerMemo = string.IsNullOrEmpty(t.SellerMemo) ? "" : t.SellerMemo;
                        em2.BuyerMessage = string.IsNullOrEmpty(t.BuyerMessage) ? "" : t.BuyerMessage;
                    }
                    
					nindex++;

                    em.Details.Add(em2);
				}                
                
                // The leftover from rounding is added to the last scaled line, and its price is
                // recomputed. In the example above, that line becomes 33.34.
                if (xcValue != 0)
                {
                    decimal newTotal = emx.Total + xcValue;
					decimal newPrice = AppUtils.Round(newTotal / emx.Qty,4);
                    emx.Total = newTotal;
                    emx.Price = newPrice;
                }


                // Trades whose total is zero, such as fully refunded ones, are dropped.
                if (tradeTotal == 0) 
                {
                    continue;
                }
                em.Total = tradeTotal;
                em.CustomerPayAccount = t.BuyerAlipayNo;
				//收件人信息
				em.CustomerReceiver = t.ReceiverName;
				em.CustomerReceiverProvince = t.ReceiverState;
				em.CustomerReceiverCity = t.ReceiverCity;
				em.CustomerReceiverDistrict = t.ReceiverDistrict;
				em.CustomerReceiverAddress = t.ReceiverAddress;
				em.CustomerReceiverPhone = t.ReceiverPhone;
				em.CustomerReceiverMobile = t.ReceiverMobile;
				// A zip code of "000000" is stored as empty, both here and in the buyer data.
				em.CustomerReceiverZipcode = t.ReceiverZip == "000000" ? "" : t.ReceiverZip;

				em.CustomerFreightFee = (t.PostFee == null) ? 0 : Convert.ToDecimal(t.PostFee);
				em.TradeCreateTime = Convert.ToDateTime(t.Created);
				em.TradeStatus = t.Status;

				em.TradeId = t.Tid.ToString();

				em.EhippingType = GetShippingType(t.ShippingType);
				em.SellerFlag = t.SellerFlag;
				em.IsCod = (t.Type == "cod" ? 1 : 0);
				em.BuyerMessage = string.IsNullOrEmpty(t.BuyerMessage) ? "" : t.BuyerMessage;
                //订单备注
                em.SellerMemo = string.IsNullOrEmpty(t.SellerMemo) ? "" : t.SellerMemo;
				//#买家资料#
				BuyerInfos bm = new BuyerInfos();
				bm.Nick = t.BuyerNick;
				// Sex, credit, reputation figures and birthday are set to fixed values rather than
				// read from the trade.
				bm.Sex = "男";
				bm.Credit = 0;
				bm.ReputablyCount = 0;
				bm.ReputablyPercent = 0.0m;
				bm.Province = t.ReceiverState;
				bm.City = t.ReceiverCity;
				bm.District = t.ReceiverDistrict;
				bm.Address = t.ReceiverAddress;
				bm.ZipCode = t.ReceiverZip == "000000" ? "" : t.ReceiverZip;
				bm.Birthday = Convert.ToDateTime("2010-01-01");

				bm.Email = t.BuyerEmail;
				bm.Phone = t.ReceiverPhone;
				bm.Mobile = t.ReceiverMobile;
				bm.Contactor = t.ReceiverName;
				bm.PayAccount = t.AlipayNo;
				em.buyerInfos = bm;
				// A trade whose lines were all skipped is not returned.
				if (em.Details.Count > 0)
					elist.Add(em);
                }
                catch (Exception ex)
                {
                    // A failure on one trade is recorded and the loop moves on;
                    // DownloadEShopOrders later rethrows the first recorded error.
                    errors.Add(ex);
                }
			}
			return elist;
		}



		private int GetShippingType(string shippingType)
		{
			// Maps shipping names to codes 1 to 5; any other value, including null, gives 0.
			switch (shippingType)
			{
				case "ems": return 1;
				case "express": return 2;
				case "post": return 3;
				case "free": return 4;
				case "virtual": return 5;
			}
			return 0;
		}

		private EShopPType GetPTypeInfo(global::Taobao.Top.Api.Domain.Order order)
		{
			EShopPType ptype = new EShopPType();
			ptype.IID = order.Num_iid;
			ptype.Name = order.Title;
			ptype.Pic_Url = order.PicPath;
			ptype.CID = order.CID;
			ptype.Skus = new List<EShopPTypeSku>();

			//获取维度信息
			if (order.SkuPropertiesName != null)
			{
				try
				{
					// The SKU's "pid:vid" pairs are matched by position with the "name:value"
					// pairs in SkuPropertiesName. For example, "Color:Red;Size:L" with
					// "p1:v1;p2:v2" gives items (p1, v1, Color, Red) and (p2, v2, Size, L).
					ItemSkuGetRequest skuReq = new ItemSkuGetRequest();
					skuReq.Nick = VisitorNick;
					skuReq.SkuId = long.Parse(order.SkuId);
					skuReq.NumIid = long.Parse(order.Num_iid);
					skuReq.Fields = "sku_id,properties";
					global::Taobao.Top.Api.Domain.Sku sku = topClient.ItemSkuGet(skuReq, SessionKey);
					// The trailing ';' is trimmed so that Split does not produce an empty last
					// pair.
					order.SkuPropertiesName = order.SkuPropertiesName.TrimEnd(';');
					string[] pv = order.SkuPropertiesName.Split(';');
					// When the SKU has no properties, the product is returned without a SKU.
					if (sku.Properties == null)
						return ptype;
					string[] ov = sku.Properties.Split(';');
					EShopPTypeSku em = new EShopPTypeSku(true);
					for (int i = 0; i < pv.Length; i++)
					{
						string[] pdv = pv[i].Split(':');
						string[] ver = ov[i].Split(':');
						EShopPTypeSkuItem emeo = new EShopPTypeSkuItem();
						emeo.PID = ver[0];
						emeo.VID = ver[1];
						emeo.PName = pdv[0];
						emeo.VName = pdv[1];
						em.Items.Add(emeo);
					}
					ptype.Skus.Add(em);
				}
				catch (Exception ex)
				{
					// The product name is logged and the exception rethrown, which fails the whole
					// trade in BuildTradeList.
					Carpa.Logging.Log.Info(ptype.Name + "   :   " + ex.Message);
					throw;
				}

			}
			return ptype;
		}

		private bool IsQtyFactor(string pid)
		{
            return false;
		}

		private string GetTradeState(string status)
		{
			// Matching ignores case, and any status not listed maps to the completed-trade text.
			switch (status.ToLower())
			{
				case "trade_closed":
					return "交易已关闭";
				case "trade_closed_by_taobao":
					return "交易已关闭";
				case "wait_seller_send_goods":
					return "买家已付款";
				case "wait_buyer_pay":
					return "买家未付款";
			}
			return "交易完成";
		}
	}
}
