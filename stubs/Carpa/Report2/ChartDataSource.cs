// Stand-in for the Carpa chart data source: the series (items) a chart screen draws, each a list
// of labelled points; the screen's Context shows them as JSON.
using System;
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	[Serializable]
	public class ChartCoordinate
	{
		public string Label;
		public double Value;
	}

	/// <summary>One series of a chart.</summary>
	[Serializable]
	public class ChartItem
	{
		public string Name;
		/// <summary>The series title: the same value as Name.</summary>
		public string Title { get { return Name; } set { Name = value; } }
		public List<ChartCoordinate> Coordinates = new List<ChartCoordinate>();

		public void AddCoordinate(string label, double value)
		{
			Coordinates.Add(new ChartCoordinate { Label = label, Value = value });
		}
	}

	[Serializable]
	public class ChartDataSource
	{
		private readonly List<ChartItem> chartItems = new List<ChartItem>();

		public IList<ChartItem> ChartItems
		{
			get { return chartItems; }
		}

		public ChartItem AddItem()
		{
			return AddItem(null);
		}

		public ChartItem AddItem(string name)
		{
			ChartItem item = new ChartItem { Name = name };
			chartItems.Add(item);
			return item;
		}

		public void ClearItems()
		{
			chartItems.Clear();
		}

		public void Refresh()
		{
			DoRefresh();
		}

		protected virtual void DoRefresh()
		{
		}
	}

	/// <summary>A chart whose series are worked out from query parameters.</summary>
	[Serializable]
	public class ChartDataSource<T> : ChartDataSource where T : new()
	{
		protected T queryParams = new T();

		public T QueryParams
		{
			get { return queryParams; }
		}
	}
}
