/*
 * Turns the page's list of strings into text/value items numbered from 0 and sets the page flags
 * from the query type. A querytype of "warnup" disables the control and selects index 1; any other
 * value, null included, enables it and selects 0.
 */
using Carpa.Web.Script;
using RalrarixUtils;
using System.Collections.Generic;

namespace Narnia.Home
{
    public class AlarmToDraftPageParams
    {
        public string querytype;
        public IList<string> values;
    }

    [NeedLogin]
    public class AlarmToDraft : Page<AlarmToDraftPageParams>
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObjectList list = new HashObjectList();

            // values must not be null; an empty list gives an empty datasource.
            for (int i = 0; i < pageParams.values.Count; i++)
            {
                IHashObject item = new HashObject();
                item.Add("text", pageParams.values[i]);
                item.Add("value", i);
                list.Add(item);
            }

            if (pageParams.querytype == "warnup")
            {
                Context["enable"] = false;
                Context["index"] = 1;
            }
            else
            {
                Context["enable"] = true;
                Context["index"] = 0;
            }
            Context["datasource"] = list;
        }
    }
}
