using System;

namespace Narnia.IniPeriod {
    /// <summary>
    /// Query of the opening stock tree: the parent product (id and type id) and the warehouse.
    /// </summary>
    [Serializable]
    public class IniStockStateQueryParam {
        public string parid;
        public string partypeid;
        public string ktypeid;
    }
}
