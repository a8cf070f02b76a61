/*
 * Streams an image to a logged-in user from one of two sources. When no imagename is given, a
 * card's stored glyph is read from t_vipglyph for the current profile. When imagename is given
 * without cardid, a .jpeg file under the application's data folder is read. If both imagename and
 * cardid are sent, nothing is written. End() runs on every path, so the response stops after
 * whatever bytes were written.
 */
using System;
using System.Web;
using System.IO;

using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class Image : BinaryContent
    {
        public override void Initialize()
        {
            base.Initialize();
            string strFileName = Request["imagename"];
            Response.ContentType = "image/jpeg,gif";
            byte[] buffer;
            IHashObject data;
            if (strFileName == null)
            {
                // A cardid of "0", a missing cardid, or a card with no glyph row all give an empty
                // response.
                if (Request["cardid"] != null && Request["cardid"] != "0")
                {
                    using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                    {
                        dbHelper.AddParameter("@cardid",Request["cardid"]);
                        dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
                        data = dbHelper.SelectFirstRow("select glyph from t_vipglyph where cardid=@cardid and profileid=@profileid");
                        if (data != null)
                        {
                            buffer = (byte[])data["glyph"];
                            Response.OutputStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
            else
            {
                if (Request["cardid"] == null)
                {
                    string dataDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
                    // With the trailing separator, the prefix test below matches only paths inside
                    // data itself, not a sibling folder whose name merely starts with data.
                    if (!dataDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        dataDir += Path.DirectorySeparatorChar;
                    string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"data\" + strFileName.ToString() + ".jpeg"));
                    // The combined path is fully resolved first. A name with .. segments that
                    // leads outside data fails this test, and nothing is sent.
                    if (path.StartsWith(dataDir, StringComparison.OrdinalIgnoreCase))
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            int len = (int)fs.Length;
                            buffer = new byte[len];
                            fs.Read(buffer, 0, len);
                        }
                        Response.OutputStream.Write(buffer, 0, buffer.Length);
                        Response.Flush();
                    }
                }
            }

            End();

        }
    }

}
