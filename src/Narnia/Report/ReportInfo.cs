namespace Narnia.Report
{
    /// <summary>The report kinds a condition screen hands on to its report.</summary>
    public class ReportInfo
    {
        public enum ReportType
        {
            STOCKDAILYSUM
        }
    }
}
