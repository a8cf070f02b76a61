/*
 * Holds the database work behind the VIP card edit form. It reads card types, a card's stored
 * image and card type settings, checks that card numbers are unique within the profile, and saves
 * a card. Save reads an uploaded JPEG from the application's data folder, inserts or updates the
 * vipcards row, adds, replaces or deletes the matching t_vipglyph row, and then removes the
 * session's temporary image file. Every query adds its parameters to the shared DbHelper just
 * before it runs. The caller owns that helper and its transaction, and must set SeesionId before
 * calling DeleteImage or Save.
 */
using System;
using System.IO;
using Carpa.Web.Script;
using Narnia.Common;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    public class VIPManageEditHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Written only through the SeesionId setter. It names the temporary upload file
        /// data\&lt;sessionId&gt;.jpeg under the application base directory.
        /// </summary>
        private string sessionId;
        public string SeesionId
        {
            set { sessionId = value; }
        }

        public VIPManageEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void DeleteImage()
        {
            // If sessionId was never set, the path becomes data\.jpeg. A missing file is skipped,
            // so calling this twice is harmless.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data\\" + sessionId + ".jpeg");
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
        /// <summary>
        /// Lists only the card types of the current profile, as cardtypeid and cardtypename pairs,
        /// for the type selector.
        /// </summary>
        public DataTable DoQuery()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL("select cardtypeid,cardtypename from vipcardtypes where profileid=@profileid ");
        }
        public IHashObject GetImg(object cardid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", cardid);
            string sqlStr = "select glyph from t_vipglyph where profileid=@profileid and cardid=@cardid";
            // Returns the first matching row; the page treats a null result or a null glyph as a
            // card without a photo.
            return dbHelper.SelectFirstRow(sqlStr);

        }
        /// <summary>
        /// Returns the same data object it was given, with cardid and profileid filled in, so after
        /// inserting a new card the client learns the generated id.
        /// </summary>
        public HashObject Save(HashObject data)
        {
            bool permit;
            HashObject cardObj = new HashObject();             
            HashObject imgObj = new HashObject();

            byte[] glyph = null;
            string path = string.Empty;
            if (data["imagename"] != null)
            {
                // Both paths are made absolute with GetFullPath, so an imagename holding ".."
                // segments resolves outside dataDir and fails the StartsWith test.
                string dataDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data\\"));
                 path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data\\" + data["imagename"].ToString() + ".jpeg"));
                // The image is read only if it lies inside the data folder and exists; otherwise
                // glyph stays null and the card is saved without touching its stored image.
                if (path.StartsWith(dataDir, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open))
                    {
                        // The whole file is read into one byte array; its length is cast to int,
                        // and the array is stored as the glyph column.
                        int length = (int)fs.Length;
                        glyph = new byte[length];
                        fs.Read(glyph, 0, length);
                    }
                }
            }
            #region/检查单位是否被使用/
           
            BaseInfoUseChecker baseInfo = new BaseInfoUseChecker(dbHelper);
            // ulong.Parse throws if btypeid is missing or not a number, which stops the save
            // before any row is written.
            baseInfo.BTypeCheckUsed(ulong.Parse( data["btypeid"].ToString()), "");
            #endregion

            #region/检查此卡类型是否已失效/
            dbHelper.AddParameter("@cardtypeid", data["cardtypeid"]);
            string sqlStr = "select count(0) from vipcardtypes where cardtypeid = @cardtypeid";
            // A card type deleted while the form was open gives a count of 0, and the save is
            // refused with a message that includes the type name.
            if (int.Parse(dbHelper.ExecuteScalerSQL(sqlStr).ToString()) == 0)
            {
                throw new Exception("找不到此VIP卡类型:" + data["cardtypename"].ToString() + "，不能进行当前操作！");
            }
            #endregion             
            // A null cardid means a new card. Issuing needs the VIPCardEmit right, while editing
            // (the else branch) needs VIPCardManage modify rights.
            if (data["cardid"] == null)
            {
                permit = UserLimitPower.GetLoginUserPower(LimitName.VIPCardEmit, LimitAction.ViewOrExecute);
                if (!permit)
                    throw new Exception("您没有新增的权限！");
                // Passing id 0 means no existing card is excluded, so any card in the profile with
                // the same number blocks the insert.
                CheckSameName(0, data["cardno"].ToString());
                cardObj["cardid"] = Cuid.NewCuid();
                // The new id is copied back into data so the caller gets it in the returned
                // object.
                data["cardid"] = cardObj["cardid"];
                cardObj["cardno"] = data["cardno"];
                cardObj["handoutdate"] = data["handoutdate"];
                cardObj["validdate"] = data["validdate"];
                cardObj["cardtypeid"] = data["cardtypeid"];
                cardObj["cardstate"] = data["cardstate"];
                cardObj["holdername"] = data["holdername"];
                cardObj["holderid"] = data["holderid"];
                cardObj["holdertel"] = data["holdertel"];
                cardObj["holderadd"] = data["holderadd"];
                cardObj["comment"] = data["comment"];
                cardObj["btypeid"] = data["btypeid"];
                cardObj["initotal"] = data["initotal"];
	            // A new card's current total starts equal to its initial total; for example,
	            // initotal 500 gives nowtotal 500.
	            cardObj["nowtotal"] = data["initotal"];

                cardObj["profileid"] = AppUtils.GetProfileId();
                data["profileid"] = cardObj["profileid"];
                dbHelper.Insert("vipcards", cardObj);
                if (glyph != null)
                {
                    imgObj["profileid"] = cardObj["profileid"];
                    imgObj["cardid"] = cardObj["cardid"];
                    imgObj["glyph"] = glyph;
                    dbHelper.Insert("t_vipglyph", imgObj);
                }
            }
            else
            {
                permit = UserLimitPower.GetLoginUserPower(LimitName.VIPCardManage, LimitAction.ModifyOrDelete);
                if (!permit)
                    throw new Exception("您没有修改的权限！");
                // The card's own id is excluded, so saving a card without changing its number does
                // not count as a duplicate.
                CheckSameName(data["cardid"], data["cardno"]);
                cardObj["cardid"] = data["cardid"];
                cardObj["cardno"] = data["cardno"];
                cardObj["handoutdate"] = data["handoutdate"];
                cardObj["validdate"] = data["validdate"];
                cardObj["cardtypeid"] = data["cardtypeid"];
                cardObj["holdername"] = data["holdername"];
                cardObj["holderid"] = data["holderid"];
                cardObj["holdertel"] = data["holdertel"];
                cardObj["holderadd"] = data["holderadd"];
                cardObj["comment"] = data["comment"];
                cardObj["btypeid"] = data["btypeid"];

                cardObj["profileid"] = AppUtils.GetProfileId();
                data["profileid"] = cardObj["profileid"];
                // The update is keyed by cardid. cardObj does not contain cardstate, initotal or
                // nowtotal, which the insert branch sets.
                dbHelper.Update("vipcards", "cardid", cardObj);
                // The stored photo is deleted only when no new image was supplied and the client
                // flagged deletion with ifDel "y"; a new image always wins over the flag.
                if (glyph == null && data["ifDel"].ToString() == "y")
                {
                    dbHelper.AddParameter("@cardid", data["cardid"]);
                    dbHelper.AddParameter("@profileid", data["profileid"]);
                    sqlStr = "delete from t_vipglyph where cardid=@cardid and profileid=@profileid";
                    dbHelper.ExecuteNonQuerySQL(sqlStr);
                }
                else
                {
                    if (glyph != null)
                    {
                        imgObj["profileId"] = cardObj["profileid"];
                        imgObj["cardId"] = cardObj["cardid"];
                        imgObj["glyph"] = glyph;
                        
                            dbHelper.AddParameter("@cardid", cardObj["cardid"]);
                            dbHelper.AddParameter("@profileid", cardObj["profileid"]);
                            dbHelper.AddParameter("@glyph", glyph);
                        // The new image replaces the old one by deleting the card's row and
                        // inserting a new one in a single statement, so at most one image row is
                        // left per card and profile.
                        sqlStr = "delete from t_vipglyph where cardid=@cardid and profileid=@profileid;insert into t_vipglyph(cardid,glyph,profileid) values(@cardid,@glyph,@profileid)";                       
                        dbHelper.ExecuteNonQuerySQL(sqlStr);
                    }
                }
            }
            // Runs after both branches, so the session's temporary upload file is removed whether
            // or not an image was stored.
            DeleteImage();
            return data;
        }

        private void CheckSameName(object id, object fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Looks for another card in this profile with the same number; "limit 1" means at most
            // one row comes back, so the count test below sees only 1 or 0.
            DataTable sameNameDt = dbHelper.ExecuteSQL(@"select cardid from vipcards where cardid<>@id  and profileid=@profileid and cardno=@fullname  limit 1");
            
            if (sameNameDt.Rows.Count == 1)
            {
                throw new System.Exception("已存在相同的卡号，请重新输入！");
            }
        }

        /// <summary>
        /// Returns discount, autodiscount, extend, integral, pertotal and integralqty for one card
        /// type of the profile, or null if it does not exist.
        /// </summary>
        public IHashObject GetCardInfo(object cardtypeid)
        {
            string sqlStr = "select discount,autodiscount,extend,integral,pertotal,integralqty from vipcardtypes where profileid=@profileid and cardtypeid=@cardtypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardtypeid", cardtypeid);
            return dbHelper.SelectFirstRow(sqlStr);
        }
        /// <summary>
        /// With no type id, takes whichever card type the database returns first for the profile;
        /// the edit page uses it as the defaults for a new card.
        /// </summary>
        public IHashObject GetCardInfo()
        {
            string sqlStr = "select discount,autodiscount,extend,integral,pertotal,integralqty from vipcardtypes where profileid=@profileid limit 1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sqlStr);
        }
        public void CheckCardType()
        {
            string sqlStr = "select discount,autodiscount,extend,integral,pertotal,integralqty from vipcardtypes where profileid=@profileid limit 1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject cardInfo = dbHelper.SelectFirstRow(sqlStr);
            // Throws when the profile has no card type, so issuing a card needs at least one type
            // to exist.
            if (cardInfo == null) throw new System.Exception("请先维护好卡的类型！");
        }
    }
}
