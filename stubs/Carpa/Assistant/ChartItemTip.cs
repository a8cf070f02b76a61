// Stand-in for the Carpa chart data source: chart points given as decimal, and points with a
// tooltip text ("#val#" stands for the point's value), kept as points of the series.
namespace Carpa.Web.Script
{
	public static class ChartItemTip
	{
		public static void AddCoordinate(this ChartItem item, string label, decimal value)
		{
			item.AddCoordinate(label, (double)value);
		}

		public static void AddCoordinate(this ChartItem item, string label, double value, string tip)
		{
			item.AddCoordinate(label, value);
		}
	}
}
