/*
 * Edits property values stored in ptype_propvalue. The page's Save opens a connection and passes
 * it to PTypePropValueEditHelper. The helper first rejects a name already used in the profile or a
 * barcode already used under the same propid. Then, in one transaction, it either inserts a new
 * row or updates name, barcode and remark and runs PropValueBarcodeUpdater, rolling back and
 * rethrowing on any error.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Extensions;

namespace Narnia.BaseInfo2
{
    public class PTypePropValueEdit : Page
    {

        public override void Initialize()
        {
            base.Initialize();
            // The request's title value is exposed to the page through Context.
            this.Context["title"] = this.Request["title"];
        }

        [WebMethod]
        public void Save(HashObject data, ulong propid, int mode)
        {
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                PTypePropValueEditHelper helper = new PTypePropValueEditHelper(db);
                helper.Save(data, propid, mode);
            }
        }
    }

    public class PTypePropValueEditHelper
    {
        DbHelper dbHelper;

        public PTypePropValueEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void Save(HashObject data, ulong propid,int mode)
        {
            //检查属性多数中名称和条码不能重复
            this.PropCheck(data, "name", "属性名称",propid);
            // Both duplicate checks run before the transaction starts, so they read committed data
            // only.
            this.PropCheck(data, "barcode", "条码",propid);

            dbHelper.BeginTransaction();
            try
            {
                // A mode of 0 edits an existing row; any other value inserts.
                if (mode != 0)
                {
                    IHashObject newData = new HashObject();
                    // The new row gets a fresh id and the given propid; the remaining columns get
                    // fixed defaults rather than client values.
                    newData["id"] = DbHelper.NewCuid();
                    newData["propid"] = propid;
                    newData["name"] = data["name"];
                    newData["barcode"] = data["barcode"];
                    newData["remark"] = data["remark"];
                    newData["profileid"] = AppUtils.GetProfileId();

                    newData["taobao_pid"] = 0;
                    newData["taobao_vid"] = 0;
                    newData["taobao_vname"] = "";
                    newData["usercode"] = "";
                    newData["ptypeid"] = 0;
                    dbHelper.Insert("ptype_propvalue",newData);
                }
                else
                {
                    dbHelper.AddParameter("@id", data["id"]);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // The row must exist within the current profile before it is updated.
                    if (dbHelper.SelectFirstRow("select 1 from ptype_propvalue where id=@id and profileid=@profileid") == null)
                        throw new Exception("属性值不存在!");

                    HashObject editData = new HashObject();
                    editData["id"] = data["id"];
                    // Only fields present in data are copied, so omitted fields keep their stored
                    // values.
                    foreach (string field in new string[] { "name", "barcode", "remark" })
                    {
                        if (data.ContainsKey(field))
                            editData[field] = data[field];
                    }
                    dbHelper.Update("ptype_propvalue", "id", editData);

                    PropValueBarcodeUpdater updater=new PropValueBarcodeUpdater(dbHelper);
                    // Runs on the same DbHelper, so its changes commit or roll back together with
                    // the update.
                    updater.Execute(propid, ulong.Parse(data["id"].ToString()));

                }
                dbHelper.CommitTransaction();
            }
            catch (System.Exception error)
            {
                dbHelper.RollbackTransaction();
                throw error;
            }

        }

        //检查同一分类是否存在属性名和条码相同的属性
        private void PropCheck(HashObject data, string param, string msg,ulong propid)
        {
            string sql = string.Empty;
            IHashObject ho = null;
            // When data has an id (an edit), the row itself is excluded so it does not clash with
            // its own values.
            if (data.ContainsKey("id"))
            {
                sql = string.Format("select 1 from ptype_propvalue where profileid=@profileid  and {0}=@{0} and id<>@id", param);
                dbHelper.AddParameter("@" + param, data[param]);
                dbHelper.AddParameter("@id",data["id"]);
            }
            else {
                sql = string.Format("select 1 from ptype_propvalue where profileid=@profileid  and {0}=@{0} ", param);
                dbHelper.AddParameter("@" + param, data[param]);
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Barcodes must be unique only within the same propid, while names are checked across
            // the whole profile.
            if (param == "barcode")
            {
               
                sql += " and propid =@propid ";
                dbHelper.AddParameter("@propid", propid);
            }
            try
            {
                // Any matching row raises an error whose message names the duplicated field.
                ho = dbHelper.SelectFirstRow(sql);
                if (ho != null)
                    throw new Exception(string.Format("已存在相同的{0},不允许重复!", msg));
            }
            catch
            {
                throw;
            }

        }
    }
}
