// Stand-in for the Taobao SDK: the app-market calls of the REST client. The local platform sells no
// subscriptions to the program: a user has none, and the market's order search is not served.
using System;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;

namespace Taobao.Top.Api
{
	public abstract partial class TopRestClient
	{
		public UserSubscribe AppstoreSubscibeGet(AppstoreSubscibeGetRequest request, string session)
		{
			return null;
		}

		public PageList<ArticleBizOrder> VasOrderSearch(VasOrderSearchRequest request)
		{
			throw new Exception("the local shop platform does not serve taobao.vas.order.search");
		}
	}
}
