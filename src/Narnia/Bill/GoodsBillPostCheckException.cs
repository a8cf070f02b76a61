/*
 * Exception that carries the result object of a posting check, so a caller that catches it can
 * read the details; its message is always a fixed posting-failed text.
 */
using System;

namespace Narnia.Bill
{
    using Carpa.Web.Script;
    using Carpa.Utility;
    using Carpa;

    public class GoodsBillPostCheckException : Exception
    {
        private IHashObject result;
        public IHashObject Result
        {
            get
            {
                return this.result;
            }
        }
        public GoodsBillPostCheckException(IHashObject result): base("过账失败！")
        {
            this.result = result;
        }
    }
}
