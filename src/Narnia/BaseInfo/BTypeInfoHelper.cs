/*
 * Loads and saves business partner (btype) rows for the current profile. GetBTypeInfo returns one
 * row joined with its area's full name. Save copies the client's values into BTypeFields and lets
 * ctl_BaseInfo add or modify the row on its own DbHelper. On Add, the generated id and typeid are
 * written back into the caller's hash.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.BaseInfo
{
    public class BTypeInfoHelper
    {
        public IHashObject GetBTypeInfo(ulong id)
        {
            // Id 0 returns null without opening a connection.
            if (id == 0)
                return null;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", id);
                // The left join with ifnull gives an empty areaname when the area row is absent.
                return dbHelper.SelectFirstRow("select btype.*,ifnull(areatype.fullname,'')  as areaname from btype left join areatype on btype.areatypeid=areatype.id where btype.id=@id and btype.profileid=@profileid");
            }
        }



        /// <summary>
        /// 新增修改保存往来单位
        /// </summary>
        /// <param name="hashValue"></param>
        /// <param name="selectedTypeId"></param>
        /// <returns></returns>
        public string Save(HashObject hashValue, string mode, string selectedTypeId, ulong parid, string parTypeid)
        {
            string typeid = string.Empty;
            BTypeFields fields = new BTypeFields();

            fields.area = hashValue["area"].ToString();
            fields.bankandacount = hashValue["bankandacount"].ToString();


            //根据采购模块将之前不能修改的客户名称和代码可以修改
            fields.comment = hashValue["comment"].ToString();
            fields.fullname = hashValue["fullname"].ToString();
            // A null areatypeid is stored as 0.
            fields.areatypeid = hashValue["areatypeid"] == null ? 0 : hashValue["areatypeid"];
            fields.areaname = (String)hashValue["areaname"];
            // The (int) unboxing cast needs a boxed int; a boxed long or string throws
            // InvalidCastException.
            fields.changeday = (int)hashValue["changeday"];
            fields.changerate = Convert.ToDecimal(hashValue["changerate"]);
            fields.selectedTypeid = selectedTypeId;
            if (mode == "Add")
            {
                fields.parid = parid;
                fields.partypeid = parTypeid;
            }
            else
            {
                // Modify takes the id from the hash; parent id and typeid are filled only for Add.
                fields.id = ulong.Parse(hashValue["id"].ToString());
            }
            //根据采购模块将之前不能修改的客户名称和代码可以修改
            fields.name = hashValue["name"].ToString();
            fields.person = hashValue["person"].ToString();
            fields.taxnumber = hashValue["taxnumber"].ToString();
            fields.telandaddress = hashValue["telandaddress"].ToString();
            //根据采购模块将之前不能修改的客户和代码可以修改  
            fields.usercode = hashValue["usercode"].ToString();
            fields.namepy = (String)hashValue["namepy"];
            fields.phone = (string)hashValue["phone"];
            fields.email = (string)hashValue["email"];
            fields.profileid = AppUtils.GetProfileId();
            // isfreight is stored as 1 or 0 via Convert.ToInt16.
            fields.isfreight = Convert.ToInt16(hashValue["isfreight"]);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ctl_BaseInfo<BTypeFields> ci = new ctl_BaseInfo<BTypeFields>(dbHelper);
                if (mode == "Add")
                {
                    // AddBaseinfo fills fields.id and fields.typeid, which are copied back so the
                    // client sees the new record's keys.
                    typeid = ci.AddBaseinfo(fields);
                    hashValue["id"] = fields.id;
                    hashValue["typeid"] = fields.typeid;
                }
                else
                    ci.ModifyBaseinfo(fields);

            }
            // Stays empty on the Modify path.
            return typeid;
        }
    }
}
