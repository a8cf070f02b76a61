/*
 * Carries three public fields together: a string-keyed object dictionary, a ColumnExpandInfo and a
 * corner title string.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Script.Web;

namespace Narnia.Selector
{
    public class PTypePropsInputResult
    {
        public System.Collections.Generic.IDictionary<string, object> Data;

        public Carpa.Web.Script.ColumnExpandInfo ExpandInfo;

        public string CornerTitle;
    }
}
