/*
 * Reads and writes the freight charge setup of one btypeid in the current profile, stored as a
 * header row in freightfee_config and fee rows in freightfee_configdetail. GetFreightInfo returns
 * a hash whose keys match what SaveFreightFee expects: the header columns, the default fees as
 * baseweightfeeDefault and addweightfeeDefault, and the per-area rows under details. The detail
 * row with empty areas holds the default fees, and rows with non-empty areas hold area fees. Both
 * methods use the DbHelper given to the constructor, and each statement gets its own AddParameter
 * calls just before it runs.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    /// <summary>
    /// 运费帮助类
    /// </summary>
    public class FreightFeeHelper
    {
        /// <summary>
        /// Shared by both methods and supplied by the caller, who also owns its lifetime, since
        /// this class never disposes it.
        /// </summary>
        private DbHelper dbHelper=null;
        public FreightFeeHelper(DbHelper dbHelper)
        { 
            this.dbHelper = dbHelper; 
        }

        /// <summary>
        /// 加载运费信息
        /// </summary>
        /// <param name="btypeid"></param>
        /// <returns></returns>
        public IHashObject GetFreightInfo(string btypeid)
        { 
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId()); 
            dbHelper.AddParameter("@btypeid", btypeid);
            IHashObject freightFee = dbHelper.SelectFirstRow(@"select * from freightfee_config 
                  where profileid=@profileid and btypeid=@btypeid");
            // A null result means no setup has been saved yet for this profile and btypeid.
            if (freightFee == null)
            { 
                // With no saved setup the defaults are base weight 500, additional weight 1000 and
                // fee type 0, with both the detail table and the keep-price section hidden; no fee
                // or details keys are set in this case.
                freightFee = new HashObject();
                freightFee["baseweight"] = 500;
                freightFee["addweight"] = 1000;
                freightFee["feetype"] = 0;
                freightFee["showkeepdiv"] = false;
                freightFee["showDetails"] = false;
                return freightFee;
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
            dbHelper.AddParameter("@btypeid", btypeid);
            // The default fee row is the one with empty areas, as written by SaveFreightFee; its
            // two fees are copied under the Default-suffixed keys so the same names come back on
            // save.
            IHashObject freightFeeDefault = dbHelper.SelectSingleRow(@"select * from freightfee_configdetail 
                  where profileid=@profileid and btypeid=@btypeid and areas=''");
 
            freightFee["baseweightfeeDefault"]=freightFeeDefault["baseweightfee"];
            freightFee["addweightfeeDefault"]=freightFeeDefault["addweightfee"];

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
            dbHelper.AddParameter("@btypeid", btypeid);
            // Only area-specific rows; areas!='' leaves out the default row, so it is not listed
            // twice.
            IHashObjectList freightFeeDetail = dbHelper.Select(@"select * from freightfee_configdetail 
                  where profileid=@profileid and btypeid=@btypeid and areas!=''");

            freightFee["details"] = freightFeeDetail;

            freightFee["showDetails"] = true;
            // The keep-price section is shown only when the saved keepprice flag is true.
            freightFee["showkeepdiv"] = freightFee.GetValue<bool>("keepprice");
             
            return freightFee;
        }

        /// <summary>
        /// 保存运费信息
        /// </summary>
        /// <param name="data"></param>
        public void SaveFreightFee(IHashObject data)
        { 
            // The setup is replaced, not updated: old detail and header rows are deleted and new
            // ones inserted inside one transaction, so a failure part way through is rolled back
            // and the previous setup stays.
            dbHelper.BeginTransaction();
            try
            { 
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
                dbHelper.AddParameter("@btypeid", data.GetValue<UInt64>("btypeid"));
                dbHelper.ExecuteNonQuerySQL("delete from freightfee_configdetail where profileid=@profileid and btypeid=@btypeid");

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
                dbHelper.AddParameter("@btypeid", data.GetValue<UInt64>("btypeid"));
                dbHelper.ExecuteNonQuerySQL("delete from freightfee_config where profileid=@profileid and btypeid=@btypeid"); 

                #region 插入表头
                HashObject freightFeeConfig = new HashObject();
                freightFeeConfig["btypeid"] = data["btypeid"];
                freightFeeConfig["baseweight"] = data["baseweight"];
                freightFeeConfig["addweight"] = data["addweight"];
                freightFeeConfig["keepprice"] = data["keepprice"];
                freightFeeConfig["feetype"] = data["feetype"];
                // The optional keep-price fields fall back to 0 when their key is absent; a
                // present key is converted through GetValue.
                freightFeeConfig["keepprice_feerate"] = data.ContainsKey("keepprice_feerate") ? data.GetValue<int>("keepprice_feerate") : 0;
                freightFeeConfig["keepprice_minfee"] = data.ContainsKey("keepprice_minfee") ? data.GetValue<decimal>("keepprice_minfee") : 0;
                freightFeeConfig["profileid"] = AppUtils.GetProfileId();
                dbHelper.Insert("freightfee_config", freightFeeConfig);
                #endregion

                #region 插入默认值
                HashObject freightFeeDetail = new HashObject();
                // The default fee row, marked by empty areas so GetFreightInfo can tell it from
                // area rows; formula is always stored empty.
                freightFeeDetail["id"] = DbHelper.NewCuid();
                freightFeeDetail["btypeid"] = data["btypeid"];
                freightFeeDetail["areas"] = "";
                freightFeeDetail["baseweightfee"] = data["baseweightfeeDefault"];
                freightFeeDetail["addweightfee"] = data["addweightfeeDefault"];
                freightFeeDetail["formula"] = "";
                freightFeeDetail["profileid"] = AppUtils.GetProfileId();
                dbHelper.Insert("freightfee_configdetail", freightFeeDetail);
                #endregion

                // One row per entry in details, each with a new id; only areas and the two fees
                // come from the entry. details must be present as a list, even an empty one.
                foreach (HashObject item in (IHashObjectList)data["details"])
                {
                    freightFeeDetail = new HashObject();
                    freightFeeDetail["id"] = DbHelper.NewCuid();
                    freightFeeDetail["btypeid"] = data["btypeid"];
                    freightFeeDetail["areas"] = item["areas"];
                    freightFeeDetail["baseweightfee"] = item["baseweightfee"];
                    freightFeeDetail["addweightfee"] = item["addweightfee"];
                    freightFeeDetail["formula"] = "";
                    freightFeeDetail["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("freightfee_configdetail", freightFeeDetail);
                }

                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Any failure undoes all the deletes and inserts made so far, and the exception is
                // thrown on to the caller.
                dbHelper.RollbackTransaction();
                throw ex;
            } 
        }



    }
}
