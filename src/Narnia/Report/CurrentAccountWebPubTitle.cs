/*
 * Sets the statement title from the btypename request value and a version caption chosen by the
 * product enum name.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class CurrentAccountWebPubTitle : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The title is set only when btypename is present; otherwise Context gets no title.
            if (this.Request["btypename"] != null)
                this.Context["title"] = "发送给"+this.Request["btypename"].ToString()+"公司对账单";
            switch (ProductController.GetProductEnumName())
            {
                case "g3":
                    Context["Op_Version"] = "在线进销存G3版";
                    break;
                case "g5":
                    Context["Op_Version"] = "在线进销存G5版";
                    break;
                // "t5" and any unrecognized name share the default branch, which chooses one of
                // two captions by IsT5Own.
                case "t5":
                default:
                    if (ProductController.IsT5Own)
                    {
                        Context["Op_Version"] = ("在线进销存G7网店版");
                    }
                    else
                    {
                        Context["Op_Version"] = ("在线进销存G5网店版");
                    }
                    break;
            }
        }
    }
}
