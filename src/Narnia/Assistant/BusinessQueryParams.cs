using System;

namespace Narnia.Assistant
{
    /// <summary>
    /// The filter of the posted-bill history (BusinessPagerSource); "0" in pricetype or
    /// discounttype means that comparison is not used.
    /// </summary>
    [Serializable]
    public class BusinessQueryParams
    {
        public DateTime beginDate;
        public DateTime endDate;
        public string vchtype = string.Empty;
        public string vchCode = string.Empty;
        public string comment = string.Empty;
        public string summary = string.Empty;
        public string etypeid = string.Empty;
        public string btypeid = string.Empty;
        public string stockid = string.Empty;
        public string ptypeid = string.Empty;
        public string atypeid = string.Empty;
        public string detailscomment = string.Empty;
        public string pricetype = "0";
        public decimal ptypeprice;
        public string discounttype = "0";
        public decimal discountprice;
        public int redwordType;
        public int dlyType;
    }
}
