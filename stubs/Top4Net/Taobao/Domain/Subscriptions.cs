// Stand-in for the Taobao SDK: the app-market classes (a user's subscription to the program, the
// orders of it). The local platform sells no subscriptions, so no such record is ever answered.
namespace Taobao.Top.Api.Domain
{
	public partial class UserSubscribe
	{
		public string Status { get; set; }
	}

	public partial class ArticleBizOrder
	{
		public string Nick { get; set; }
	}
}
