/*
 * Filter values for the sale detail query: null ids mean no filter, the two flags choose document
 * kinds, and orderstr is filled before each query.
 */
using System;

namespace Narnia.Report
{
    [Serializable]
    public class ProductsSaleQueryDetailParams {
        public object pTypeId;
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public DateTime startDate;
        public DateTime endDate;
        public bool salePaper;
        public bool saleAndOutPaper;
        public string orderstr;
    }
}
