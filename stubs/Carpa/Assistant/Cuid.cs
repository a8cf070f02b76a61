// Stand-in for the Carpa id maker: new ids for the bigint unsigned id columns.
namespace Carpa.Web.Script
{
	public static class Cuid
	{
		public static ulong NewCuid()
		{
			return DbHelper.NewCuid();
		}
	}
}
