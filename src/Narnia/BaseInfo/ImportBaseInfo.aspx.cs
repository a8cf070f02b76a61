/*
 * Serves a login-protected page that offers an Excel template for download and imports base
 * information from an uploaded .xls file inside one database transaction. Initialize checks the
 * batch-import permission and, when the query string carries download=1, streams the template
 * through DownLoad. SaveFile clears the current profile's rows from several tables and runs
 * ImportData for each chosen kind. It commits only when ImportData has added nothing to the shared
 * result list. XTypeType builds a tree of nodes, indexed by trimmed full name, and each node holds
 * XType records, whose subclasses are PType and BType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Carpa.Utility;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Validation.Validators;
using Carpa.Data.SqlClient;
using Carpa.Data;



namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ImportBaseInfo : DbPage
    {


        /// <summary>
        /// Upload form model bound from the client. pchecked selects the "ptype" import and
        /// bchecked the "btype" import, and SaveFile rejects a request where both are false.
        /// </summary>
        public class FileInfo
        {
            [NotEmpty]
            public HttpPostedFile loadfile;

            public bool pchecked;

            public bool bchecked;
        }

        public override void Initialize()
        {
            base.Initialize();

            // Runs before the URLs are published or the download query is handled, so a user
            // without the permission gets neither.
            UserLimitPower.CheckLoginUserPower(LimitName.BaseInfoBatchImport, LimitAction.ViewOrExecute);
            //为URL连接进行赋值
            Context["url"] = Context.PageInfo.GetWebResourceUrl("G5基本信息导入模板.xls");
            Context["imgurl"] = Context.PageInfo.GetWebResourceUrl("Images/ExcelImpot.jpg");
            //针对客户端 Ajax 调用
            if (Request.QueryString["download"] != null && Convert.ToInt32(Request.QueryString["download"]) == 1)
            {
                DownLoad(Context.PageInfo.GetWebResourceUrl("G5基本信息导入模板.xls"));
            }
        }

        [WebMethod]
        public void DownLoad(string url)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"bin\G5基本信息导入模板.xls");
            // Fully qualified because the nested ImportBaseInfo.FileInfo class hides
            // System.IO.FileInfo inside this page.
            System.IO.FileInfo file = new System.IO.FileInfo(path);   

            HttpResponse contxt = HttpContext.Current.Response;
            // Clearing the buffered output and headers first keeps page markup out of the
            // downloaded file. Buffering is then switched off so the file goes straight to the
            // client.
            contxt.Clear();
            contxt.ClearHeaders();
            contxt.Buffer = false;
            contxt.ContentType = "application/octet-stream";
            // The Chinese file name is URL-encoded as UTF-8 so it can travel in the header.
            contxt.AppendHeader("Content-Disposition", "attachment;filename=" + System.Web.HttpUtility.UrlEncode("基本信息导入模板.xls", System.Text.Encoding.UTF8));
            contxt.AppendHeader("Content-Length", file.Length.ToString());
            contxt.WriteFile(path);
            contxt.Flush();
            // End stops the rest of the request processing, so nothing follows the file bytes.
            contxt.End(); 
        }

        /// <summary>
        /// 文件上传函数
        /// </summary>
        [WebMethod]
        public HashObjectList SaveFile(FileInfo fileInfo)
        {
            // Everything below runs in this transaction, including the deletes in ClearData, so
            // any rollback also restores the cleared tables.
            DbHelper.BeginTransaction();
            HashObjectList returnList = new HashObjectList();

            try
            {
                //如果已开账，不允许导入开账信息
                if (AppUtils.Iniover(DbHelper))
                    throw new Exception("已经开账，不允许导入基本信息数据!");
                //拿到扩展名
                string Extension = Path.GetExtension(fileInfo.loadfile.FileName).ToUpper();
                // Only the upper-cased extension ".XLS" passes. For example, "data.xlsx" becomes
                // ".XLSX" and is rejected.
                if (Extension != ".XLS")
                    throw new Exception("文件必须是Excel格式！");


                // Existing rows for the profile are deleted before importing. This happens even
                // when no kind is selected; the exception raised below then rolls the deletes
                // back.
                ClearData();


                ImportData importData = new ImportData(DbHelper, fileInfo.loadfile.InputStream, returnList);
                //对商品、客户、供应商进行导入判断，并存到数据库里
                if (fileInfo.pchecked)
                    importData.Import("ptype");
                if (fileInfo.bchecked)
                    importData.Import("btype");
                if (!fileInfo.pchecked && !fileInfo.bchecked)
                    throw new Exception("请至少选择一种导入基本信息类型!");


                // ImportData adds an entry to returnList for each problem it finds. Any entry
                // discards the whole import, and the list goes back to the client.
                if (returnList.Count > 0)
                {
                    DbHelper.RollbackTransaction();
                    return returnList;
                }
                DbHelper.CommitTransaction();

                // The session markers are set only after a successful commit.
                if (fileInfo.pchecked) AppUtils.CurrentSession["PtypeImport"] = "PtypeImport";
                if (fileInfo.bchecked) AppUtils.CurrentSession["BtypeImport"] = "BtypeImport";
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
            return returnList;
        }

        private void ClearData()
        {
            ClearTable("dlyndx");
            ClearTable("bakdly");
            ClearTable("promodly");
            ClearTable("promondx");
            ClearTable("promoplan");
            ClearTable("vipcards");
            ClearTable("dlyndxorder");
            ClearTable("bakdlyorder");
        }

        private void ClearTable(string tableName)
        {
            // Deletes every row of the table whose profileid equals the current profile, leaving
            // the rows of other profiles in place.
            DbHelper.Delete(tableName, "profileid", AppUtils.GetProfileId());
        }
    }
    public class XType
    {
        public XTypeType XTypeType; 
        public ulong Id;
        public string FullName;
        public string TypeId;
        public int Leveal;
        public string Name;
        public string UserCode;
        public string Comment;
        public int RowIndex;
        public int CurRow;
        public int CurCol;
    }
    /// <summary>
    /// A tree node. Children keeps insertion order, while indexes maps each child's trimmed
    /// FullName to that child for FindType.
    /// </summary>
    public class XTypeType
    {
        public ulong Id;
        public string FullName;
        public string TypeId;
        public XTypeType Parent;

        public IList<XTypeType> Children
        {
            get
            {
                return children;
            }
        }

        public IList<XType> XTypes
        {
            get
            {
                return xtypes;
            }
        }

        private IList<XTypeType> children = new List<XTypeType>();
        private IList<XType> xtypes = new List<XType>();

        public XTypeType FindType(string fullname)
        {
            // Both sides are trimmed, so " Food " and "Food" find the same child. Only direct
            // children are searched.
            if (indexes.ContainsKey(fullname.Trim()))
                return indexes[fullname.Trim()];
            return null;
        }

        public XTypeType LastChild
        {
            get
            {
                // Null when the node has no children yet.
                return (Children.Count == 0) ? null : Children[Children.Count - 1];
            }
        }

        public int Leveal = 0;
        public int CurRow;
        public int CurCol;
        public int RowIndex;

        public void AddChild(XTypeType type)
        {
            Children.Add(type);
            // Dictionary.Add throws an ArgumentException when another child already has the same
            // trimmed full name. By then the child has already been added to Children.
            indexes.Add(type.FullName.Trim(), type);
        }
        private IDictionary<string, XTypeType> indexes = new Dictionary<string, XTypeType>();   // 商品目录下全路径名
    }

    public class PType : XType
    {
        public string Standard;
        public string Type;
        public string Area;
        public string Unit;
        public decimal PrePrice;
    }

    public class BType : XType
    {
        public string Person;
        public string Phone;
        public string TelAndAddress;
        public string Area;
        public string Email;
        public string BankAndAcount;
        public string TaxNumber;
        public decimal ArTotal00;
        public decimal ApTotal00;
    }

   
}
