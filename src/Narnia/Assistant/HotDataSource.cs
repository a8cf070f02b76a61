using System;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    /// <summary>
    /// A ranking of the business report: its grid rows and the pie chart of their shares.
    /// </summary>
    [Serializable]
    public class HotDataSource
    {
        public IHashObjectList gridDataSource;

        public ChartDataSource pieDataSource;
    }
}
