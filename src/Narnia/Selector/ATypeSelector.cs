/*
 * Lets a user pick an atype account from a tree. Initialize turns the Request "Mode" value into a
 * root parent code and an optional typeId prefix condition, and passes both to
 * ATypeSelectorPagerSource. That source's DoQuery lists the children of either the code or a
 * numeric parid through ATypeSelectorPageHelper. QueryATypeInfo resolves typed text to a single
 * leaf account.
 */
using System;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web.UI.WebControls;

using Narnia.Sale;
using Carpa.Web.Script;

namespace Narnia.Selector
{
    [NeedLogin]
    public class ATypeSelector : FilterSupportedSelector
    {
        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedATypeParId"; }
        }

        public override void Initialize()
        {
            base.Initialize();

            ulong profileId = AppUtils.GetProfileId();

            String mode = Request["Mode"];   
            String rootParTypeId = String.Empty;
            String elseContion = String.Empty;

            // An unrecognised mode leaves both the root code and the condition empty. Money also
            // limits rows to two typeId prefixes through elseContion.
            if (mode == "Money")
            {

                rootParTypeId = "00001";
                elseContion = " and (typeId like '0000100003%' or typeId like '0000100004%') ";
            } 
            else if (mode == "Capital")
            {
                rootParTypeId = "0000100002";
            }
            else if (mode == "Fee")
            {
                rootParTypeId = "0000400003";
            }
            else if (mode == "OtherIncome")
            {
                rootParTypeId = "0000300003";
            }
            else if (mode == "bank")
            {
                rootParTypeId = "0000100004";
            }

            
            Context["rootParTypeId"] = rootParTypeId;
            Context["dataSource"] = new ATypeSelectorPagerSource(AppUtils.ConnectionString, profileId, rootParTypeId, elseContion);
        }
    }

    /// <summary>
    /// A parid of 0 makes the query use partypeid. Any other value selects children by the numeric
    /// parid.
    /// </summary>
    [Serializable]
    public class ATypeSelectorParams
    {

        public UInt64 parid = 0;
        public String partypeid = "";
    }

    [Serializable]
    public class ATypeSelectorPagerSource : DbPagerDataSource<ATypeSelectorParams>
    {
        private UInt64 profileId = 0;
        private String elseCondition;

        /// <summary>
        /// elseCondition is appended to the SQL exactly as passed.
        /// </summary>
        public ATypeSelectorPagerSource(String connectionString, UInt64 profileId, String parTypeId,
            String elseCondition)
            : base(connectionString)
        {
            queryParams = new ATypeSelectorParams();
            queryParams.partypeid = parTypeId;
            this.profileId = profileId;
            this.elseCondition = elseCondition;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ATypeSelectorPageHelper helper = new ATypeSelectorPageHelper(dbHelper);
            return helper.QueryATypeInfos(queryParams, profileId,elseCondition);
        }
    }

    public class ATypeSelectorPageHelper
    {
        private DbHelper dbHelper;

        public ATypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Exact match on fullname, usercode or namepy among non-deleted leaf accounts of the
        /// current profile. It returns the row only when there is exactly one match, and null for
        /// none or several. Only four modes add a typeId prefix here, so any other mode, bank
        /// included, searches every leaf account.
        /// </summary>
        public IHashObject QueryATypeInfo(String filterstr, IHashObject info)
        {
            string mode = (string)info["mode"];

            String elseContion = String.Empty;

            if (mode == "Money")
            {

                elseContion = " and (typeId like '0000100003%' or typeId like '0000100004%') ";
            }
            else if (mode == "Capital")
            {
                elseContion = " and typeId like '0000100002%' ";
            }
            else if (mode == "Fee")
            {
                elseContion = " and typeId like '0000400003%' ";
            }
            else if (mode == "OtherIncome")
            {
                elseContion = " and typeId like '0000300003%' ";
            }

            string sql = @" select id,typeid,fullname,usercode,sonnum from atype where deleted=0
                    and sonnum = 0 and profileid=@profileid {0} 
                    and (fullname=@filterstr or usercode=@filterstr or namepy=@filterstr)";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);

            IHashObjectList hash = dbHelper.Select(String.Format(sql, elseContion));


            if (hash.Count == 1)
                return hash[0];
            else
                return null;
        }

        /// <summary>
        /// Lists non-deleted children of one parent for the given profile, found by parTypeId when
        /// parid is 0 and by parid otherwise, with the mode condition appended.
        /// </summary>
        public DataTable QueryATypeInfos(ATypeSelectorParams queryParams, UInt64 profileId, String elseCondition)
        {
            String sql = " select id,typeid,fullname,usercode,sonnum from atype where deleted=0 ";

            if (queryParams.parid == 0)
            {
                sql += " and parTypeId = @parTypeId and profileid=@profileid ";
                dbHelper.AddParameter("@parTypeId", queryParams.partypeid);
                dbHelper.AddParameter("@profileid", profileId);
            }
            else
            {
                sql += " and parid = @parId and profileid=@profileid ";
                dbHelper.AddParameter("@parId", queryParams.parid);
                dbHelper.AddParameter("@profileid", profileId);
            }

            if (!String.IsNullOrEmpty(elseCondition))
                sql += elseCondition;

            
            // Rows come back in stored rowindex order.
            sql += " order by rowindex ";


            return dbHelper.ExecuteSQL(sql);

        }


    }
}
