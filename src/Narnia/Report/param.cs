/*
 * Serializable holder for report query values, with parid and showtype defaulting to "0".
 */
using System;

namespace Narnia.Report
{
    [Serializable]
    public class param
    {
        public string btypeid;
        public string begindate;
        public string enddate;
        public string parid = "0";
        public string showtype = "0";//显示方式
    }
}
