/*
 * Loads and saves the two product property labels (rows 1 and 2 of ptype_prop for the current
 * profile) and a mode value kept in system data under ptype_proptype. The page and its Ajax
 * methods pick a strategy by that mode: mode "0" uses UsualPropleConfig, which reads as blank and
 * saves placeholder, disabled labels, while modes "1" and "2" read through SelfPropleConfig and
 * any non-"0" mode saves through it. PropConfigContext pairs a strategy with a fresh DbHelper that
 * the strategy disposes. Saving runs in a transaction that also stores the new mode.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo2 {
    public class PtypePropConfig : Page{
        #region Methods
        public override void Initialize(){
            base.Initialize();
            
                // Starts empty; GetPropSource replaces it only for modes "0", "1" and "2", so any
                // other stored mode leaves this empty object in place.
                HashObject prop = new HashObject();
                    string classid = "0";
                    using (DbHelper dbhelper = AppUtils.CreateDbHelper()) {
                         classid = AppUtils.GetSysData<string>(dbhelper, "ptype_proptype", "0");
                    }
        
                GetPropSource(ref prop, classid);

                // Only mode "2" sets propconfig; mode "1" loads the same stored labels but leaves
                // it false.
                Context["propconfig"] = classid == "2";//自定义标识

                Context["prop1check"] = prop.GetValue<bool>("check1");
                Context["prop2check"] = prop.GetValue<bool>("check2");
                Context["ptypepropinfo"] = prop;
                Context["PanlEnabled"] = !AppUtils.ProductExisted();
        }
        #endregion
        /// <summary>
        /// Replaces propSourse with the strategy's result for the given mode; each case creates a
        /// DbHelper that the strategy's GetPropConfig disposes. An unmatched mode leaves the
        /// caller's object unchanged. It is passed by ref so the replacement reaches the caller.
        /// </summary>
        private static void GetPropSource(ref HashObject propSourse, string classid) {
            switch (classid){
                //常用标识
                case "0": propSourse = new PropConfigContext(new UsualPropleConfig(), AppUtils.CreateDbHelper()).GetPropConfig();
                    break;
                //自定义标识
                case "1": propSourse = new PropConfigContext(new SelfPropleConfig(), AppUtils.CreateDbHelper()).GetPropConfig();
                    break;
                case "2": propSourse = new PropConfigContext(new SelfPropleConfig(), AppUtils.CreateDbHelper()).GetPropConfig();
                    break;
                default:break;
                        }
           
        }

        #region Ajax
        [WebMethod]
        public IHashObject GetSelfPtypeProp(string classid) {
            using (DbHelper dbhelper = AppUtils.CreateDbHelper())
            {
                // Only a requested mode equal to the stored one returns the stored labels; a
                // different mode, e.g. requesting "1" while "0" is stored, returns the blank set
                // from UsualPropleConfig.
                string oldClassid = AppUtils.GetSysData<string>(dbhelper, "ptype_proptype", "0");
                HashObject prop = new HashObject();
                if (oldClassid ==classid)
                    GetPropSource(ref prop,classid);
                else
                    prop = new PropConfigContext(new UsualPropleConfig(),AppUtils.CreateDbHelper()).GetPropConfig();
                return prop;
            }
        }
        [WebMethod]
        public void SetPtypeProp(IHashObject obj) {
            // Mode "0" ignores the label fields in obj and resets both rows; any other classid
            // saves prop1/enable1 and prop2/enable2 from obj. Either way Excute stores obj's
            // classid as the new mode.
            if (obj.GetValue<string>("classid") == "0"){
                new PropConfigContext(new UsualPropleConfig(),AppUtils.CreateDbHelper()).Save(obj);
            }
            else {
                new PropConfigContext(new SelfPropleConfig(), AppUtils.CreateDbHelper()).Save(obj);
            }
        }
        #endregion
    }

    #region 策略模式 

    /// <summary>
    /// 策略类
    /// </summary>
    class PropConfigContext{
        /// <summary>
        /// Both Save and GetPropConfig end up disposing the helper held here, because Excute and
        /// each GetPropConfig wrap it in using, so one context serves one call.
        /// </summary>
        private IPropConfig _IPropConfig;
        DbHelper _dbHelper;
        public PropConfigContext(IPropConfig iPropConfig,DbHelper dbHelper) {
            _IPropConfig = iPropConfig;
            _dbHelper = dbHelper;
        }
        public bool Save(IHashObject obj) {
           return  _IPropConfig.Excute(obj, _dbHelper);
        }
        public HashObject GetPropConfig() {
            return _IPropConfig.GetPropConfig(_dbHelper);
        }
    }

    /// <summary>
    /// 基础类
    /// </summary>
    abstract class BasePropleConfig:IPropConfig
    {
        #region Methods
        public abstract bool _excute(IHashObject obj, DbHelper dbHelper);
        public abstract HashObject GetPropConfig(DbHelper dbHelper);
        #endregion

        private void ThrowException(string msg) {
            throw new System.Exception(msg);
        }
        protected void UpdatePropConfig(DbHelper dbHelper, string propName, int id, int enabled) {
            string sql = "UPDATE ptype_prop SET enabled = @enabled,title = @title WHERE profileid = @profileid AND id = @id";
            dbHelper.AddParameter("@title",propName);
            dbHelper.AddParameter("@enabled", enabled);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", id);
            dbHelper.ExecuteNonQuerySQL(sql);
        }
        /// <summary>
        /// SelfPropleConfig reads the result as list[0] and list[1], so both rows must exist for
        /// the profile.
        /// </summary>
        protected IHashObjectList GetPropList(DbHelper dbHelper) {
            string sql = "select * from ptype_prop where  profileid = @profileid and id in(1,2)";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }
        /// <summary>
        /// Runs the strategy's row updates and stores obj's classid as the mode inside one
        /// transaction, then disposes the helper. Any failure rolls both back and raises a plain
        /// Exception with a fixed message; the original exception is not attached.
        /// </summary>
        public bool Excute(IHashObject obj, DbHelper dbHelper) {
            using (dbHelper) {
                try {
                    dbHelper.BeginTransaction();
                    _excute(obj, dbHelper);
                    AppUtils.SetSysData(dbHelper, "ptype_proptype", obj.GetValue<string>("classid"));
                    dbHelper.CommitTransaction();
                    return true;
                }
                catch{
                    dbHelper.RollbackTransaction();
                    ThrowException("设置时发生错误!");
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// 常用标识策略
    /// </summary>
    class UsualPropleConfig : BasePropleConfig
    {
        /// <summary>
        /// Placeholder title written to both rows when mode "0" is saved; SelfPropleConfig turns it
        /// back into an empty string when reading.
        /// </summary>
        private static string propname = "未定义";
        /// <summary>
        /// 常用标识保存前处理
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="dbHelper"></param>
        public override bool _excute(IHashObject obj, DbHelper dbHelper)
        {
            this.UpdatePropConfig(dbHelper, propname, 1, 0);
            this.UpdatePropConfig(dbHelper, propname, 2, 0);
            return true;
        }

        /// <summary>
        /// Returns a fixed blank set (empty titles, both checks false, proptype 0) without
        /// querying; the using only disposes the helper the context passed in.
        /// </summary>
        public override HashObject GetPropConfig(DbHelper dbHelper)
        {
            using (dbHelper)
            {
                HashObject prop = new HashObject();
                prop.Add("prop1", "");
                prop.Add("check1", false);
                prop.Add("prop2", "");
                prop.Add("check2", false);
                prop.Add("proptype", 0);
                return prop;
            }
          
        }
    }
    /// <summary>
    /// 自定义标识策略
    /// </summary>
    class SelfPropleConfig : BasePropleConfig
    {
        public override bool _excute(IHashObject obj, DbHelper dbHelper)
        {
            this.UpdatePropConfig(dbHelper, obj.GetValue<string>("prop1"), 1, obj.GetValue<int>("enable1"));
            this.UpdatePropConfig(dbHelper, obj.GetValue<string>("prop2"), 2, obj.GetValue<int>("enable2"));
            return true;
        }

        public override HashObject GetPropConfig(DbHelper dbHelper)
        {
            using (dbHelper){
                IHashObjectList list = this.GetPropList(dbHelper);
                HashObject prop = new HashObject();
                prop.Add("proptype", AppUtils.GetSysData<string>(dbHelper, "ptype_proptype", "0"));
                // A stored placeholder title reads as empty, e.g. a row reset by a mode "0" save
                // comes back as "" with its check false.
                prop.Add("prop1", (list[0].GetValue<string>("title") == "未定义" ? "" : list[0].GetValue<string>("title")));
                prop.Add("check1", list[0].GetValue<bool>("enabled"));
                prop.Add("prop2", (list[1].GetValue<string>("title") == "未定义" ? "" : list[1].GetValue<string>("title")));
                prop.Add("check2", list[1].GetValue<bool>("enabled"));
                return prop;
            }
        }
    }
    #endregion 
}
