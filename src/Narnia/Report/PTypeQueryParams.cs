/*
 * Serializable filter for QueryPTypes. ktypeid 0 means every allowed warehouse, and ptypes holds
 * rows that carry a "ptypeid" key.
 */
using System;

namespace Narnia.Report
{
    [Serializable]
    public class PTypeQueryParams
    {
        public string filtermode;
        public string filterstr;

        public ulong ktypeid;//调出仓库
        public object[] ptypes;

        public bool blockingProperties;
        public ulong mainType;

        public PTypeQueryParams()
        {
        }
    }
}
