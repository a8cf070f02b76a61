/*
 * Plain data holder for a return entry: public fields for type, reason, comment and two ulong ids
 * that default to zero.
 */
using Carpa.Data;
using Carpa.Data.Schema;
using Carpa.Utility;
using Carpa.Web.Script;
using Carpa.Web.Data;
using System.Runtime.CompilerServices;

namespace Narnia.EShop2
{
    public class Back
    {
        public int type;
        public ulong backEtypeId = 0;
        public int reason;
        public ulong etypeid = 0;
        public string comment;

        public Back()
        {
        }
    }
}
