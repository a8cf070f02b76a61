/*
 * Builds a two-dimensional grid for the child products of one parent. Rows are the distinct
 * feature1 values, columns are the distinct feature2 values, and each cell holds a quantity.
 * Initialize takes one of two paths. When the caller passes product rows in
 * pageParams["datasource"], the grid is built from their ids and quantities. Otherwise it queries
 * by parent id, using stock levels, or purchase or sale quantities between begin and end when type
 * is buy or sale. Empty feature values show as 无, and the page gets columnExpand for the columns
 * and data for the rows under details.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class PType2DShow : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            //创建列扩展信息
            ulong parId = Convert.ToUInt64(this.pageParams["parid"]);
            // The as cast yields null when datasource is absent or is not an object array, and
            // that null selects the query-by-parent path.
            object[] ptypeList = this.pageParams["datasource"] as object[];
                      
            // The two labels come from the system data keys customfeature1 and customfeature2 and
            // are used only in the titles; the grid always uses feature1 for rows and feature2 for
            // columns.
            string color = AppUtils.GetSysData("customfeature1", "颜色");
            string size = AppUtils.GetSysData("customfeature2", "尺码");
            // GetParPtypeName throws when the parent is not found in the profile, so the page
            // fails before any grid is built.
            Context["parName"] = GetParPtypeName(parId);
            // The escaped backslash yields a single backslash, so labels 颜色 and 尺码 give the corner
            // text 颜色\尺码 and the title 颜色尺码.
            Context["cornerTitle"] = string.Format("{0}\\{1}", color, size);
            Context["title2DShow"] = string.Format("{0}{1}", color, size);
            if (ptypeList != null)
            {
                // Only ids that parse as numbers reach the IN lists of both queries on this path.
                string ids = PType2DUtility.PTypeIds(ptypeList);
                Context["columnExpand"] = CreateColumnExpandInfo(ids);
                Context["data"] = GetPtypeList(ids, ptypeList);
            }
            else
            {
                Context["columnExpand"] = CreateColumnExpandInfo(parId);
                Context["data"] = GetPtypeList(parId);
            }
           
        }

        /// <summary>
        /// 创建列扩展信息
        /// </summary>
        /// <param name="parId">父商品编号</param>
        /// <returns></returns>
        public ColumnExpandInfo CreateColumnExpandInfo(ulong parId)
        {
            // Without a type, the columns are all distinct feature2 values among the parent's
            // child products. buy and sale narrow them to products with purchase or sale rows
            // dated between begin and end.
            string sql =  "SELECT DISTINCT (CASE feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE feature2 END) feature2 FROM ptype WHERE parid=@parid AND profileId = @profileid";
            string type = AppUtils.FetchValue<string>(this.pageParams, "type", "");
            if (type == "buy")
            {
                sql = "SELECT DISTINCT (CASE p.feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature2 END) feature2 FROM dlybuy b LEFT JOIN ptype p ON p.id=b.ptypeid  WHERE b.DATE BETWEEN @begin AND @end AND b.profileId = @profileid and p.parid=@parid ";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            else if (type == "sale")
            {
                sql = "SELECT DISTINCT (CASE p.feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature2 END) feature2 FROM dlysale s LEFT JOIN ptype p ON p.id=s.ptypeid  WHERE s.DATE BETWEEN @begin AND @end AND s.profileId = @profileid and p.parid=@parid ";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            DbHelper.AddParameter("@parid", parId);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = DbHelper.Select(sql);
            ColumnExpandInfo info = new ColumnExpandInfo();
            info.Name = "topname";
            // Each distinct feature2 becomes both a caption and a data field name, so each row
            // object must use the feature2 text as its key for a cell to show.
            foreach (IHashObject h in dt)
            {
                info.Captions.Add(h.GetValue<string>("feature2"));
                info.DataFields.Add(h.GetValue<string>("feature2"));
            }
            return info;
        }

        /// <summary>
        /// 获取子库存信息
        /// </summary>
        /// <param name="parId">父商品编号</param>
        /// <returns></returns>
        public IHashObject GetPtypeList(ulong parId)
        {
            string type = AppUtils.FetchValue<string>(this.pageParams, "type", "");
            // leftvalue is always the parent id and leftname is the row's feature1. Rows are
            // filtered the same way as the columns, so with buy or sale only features that have
            // movements in the range appear.
            string sql = "SELECT DISTINCT parid as leftvalue, (CASE feature1 WHEN '' THEN  CONVERT('无' USING gbk) ELSE feature1 END) as leftname FROM ptype WHERE parid=@parid  and profileId = @profileid ";
            if (type == "buy")
            {
                sql = "SELECT DISTINCT p.parid as leftvalue,(CASE p.feature1 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature1 END) as leftname FROM dlybuy b LEFT JOIN ptype p ON p.id=b.ptypeid  WHERE b.DATE BETWEEN @begin AND @end AND b.profileId = @profileid AND p.parid=@parid ";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            else if (type == "sale")
            {
                sql = "SELECT DISTINCT p.parid as leftvalue,(CASE p.feature1 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature1 END) as leftname FROM dlysale s LEFT JOIN ptype p ON p.id=s.ptypeid  WHERE s.DATE BETWEEN @begin AND @end AND s.profileId = @profileid AND p.parid=@parid ";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            DbHelper.AddParameter("@parid", parId);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = DbHelper.Select(sql);
            IHashObject result = new HashObject();
            // The inner query sums each child's quantity grouped by product, and the outer query
            // adds up products sharing a feature pair, rounding to whole numbers. The stock
            // version starts from ptype, so children without stock still give a pair with quantity
            // 0.
            string sql1 = @"SELECT feature2,feature1,ROUND(IFNULL(SUM(qty),0),0) qty FROM (
                                SELECT (CASE p.feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature2 END) feature2,
                                (CASE p.feature1 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature1 END) feature1,ROUND(IFNULL(SUM(c.qty),0),0) qty FROM 
                                 ptype p LEFT JOIN goodsstocks c ON c.ptypeid = p.id WHERE p.profileId = @profileid AND p.parid=@parid GROUP BY p.id
                                ) a GROUP BY feature2,feature1";
            if (type == "buy")
            {
                sql1 = @"SELECT feature2,feature1,ROUND(IFNULL(SUM(qty),0),0) qty FROM (
                           SELECT ROUND(IFNULL(SUM(b.qty),0),0) qty,(CASE p.feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature2 END) feature2,
                           (CASE p.feature1 WHEN '' THEN  CONVERT('无' USING gbk) ELSE p.feature1 END) feature1 FROM dlybuy b LEFT JOIN ptype p ON p.id=b.ptypeid  
                           WHERE b.profileId = @profileid AND p.profileId = @profileid AND b.date BETWEEN @begin AND @end AND p.parid=@parid GROUP BY p.id  
                           ) a GROUP BY feature2,feature1";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            else if (type == "sale")
            {
                // The sale version sums the negated sale quantity of each product.
                sql1 = @"SELECT feature2,feature1,ROUND(IFNULL(SUM(qty),0),0) qty FROM (
                           SELECT ROUND(IFNULL(SUM(-s.qty),0),0) qty,(CASE p.feature2 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature2 END) feature2,
                           (CASE p.feature1 WHEN '' THEN CONVERT('无' USING gbk) ELSE p.feature1 END) feature1 FROM dlysale s LEFT JOIN ptype p ON p.id=s.ptypeid  
                           WHERE s.profileId = @profileid AND p.profileId = @profileid AND s.date BETWEEN @begin AND @end AND p.parid=@parid GROUP BY p.id 
                           ) a GROUP BY feature2,feature1";
                DbHelper.AddParameter("@begin", Convert.ToDateTime(this.pageParams["begin"]));
                DbHelper.AddParameter("@end", Convert.ToDateTime(this.pageParams["end"]));
            }
            DbHelper.AddParameter("@parid", parId);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt1 = DbHelper.Select(sql1);

            // Fills each row. A cell whose feature1 equals the row name sets that feature2 column
            // to the cell quantity. Other cells only put 0 into columns the row still lacks.
            // Because each pair is unique, a matched value is never replaced. For example, rows 红
            // and 蓝 with cells (红,S,5) and (蓝,M,3) give 红 with S=5 and M=0, and 蓝 with S=0 and
            // M=3.
            foreach (IHashObject h in dt)
            {
                foreach (IHashObject h1 in dt1)
                {
                    if (h.GetValue<string>("leftname") == h1.GetValue<string>("feature1"))
                    {
                        h[h1.GetValue<string>("feature2")] = h1.GetValue<string>("qty");
                    }
                    else
                    {
                        if (!h.ContainsKey(h1.GetValue<string>("feature2")))
                        {
                            h[h1.GetValue<string>("feature2")] = 0;
                        }
                    }
                }
            }
            // Initialize stores this object in the page context as data.
            result["details"] = dt;
            return result;
        }

        /// <summary>
        /// 创建列扩展信息
        /// </summary>
        /// <param name="ptypeids">商品编号列表</param>
        /// <returns></returns>
        public ColumnExpandInfo CreateColumnExpandInfo(string ptypeids)
        {
            // ptypeids is placed into the IN list as text; Initialize builds it from numeric ids
            // only.
            string sql = string.Format("SELECT DISTINCT (CASE feature2 WHEN '' THEN  CONVERT('无' USING gbk) ELSE feature2 END) feature2 FROM ptype WHERE id IN ({0}) AND profileId = @profileid", ptypeids);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = DbHelper.Select(sql);
            ColumnExpandInfo info = new ColumnExpandInfo();
            info.Name = "topname";
            foreach (IHashObject h in dt)
            {
                info.Captions.Add(h.GetValue<string>("feature2"));
                info.DataFields.Add(h.GetValue<string>("feature2"));
            }
            return info;
        }

        /// <summary>
        /// 获取子库存信息
        /// </summary>
        /// <param name="ptypeids">商品编号列表</param>
        /// <param name="ptypeList">商品数据</param>
        /// <returns></returns>
        public IHashObject GetPtypeList(string ptypeids, object[] ptypeList)
        {
            // Rows come from the feature1 values of the given ids. Cells come from the passed item
            // rows rather than the database, using their feature1, feature2 and qty fields.
            string sql = string.Format("SELECT DISTINCT parid as leftvalue, (CASE feature1 WHEN '' THEN  CONVERT('无' USING gbk) ELSE feature1 END) as leftname FROM ptype WHERE id IN ({0})  and profileId = @profileid ", ptypeids);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = DbHelper.Select(sql);
            IHashObject result = new HashObject();
            foreach (IHashObject h in dt)
            {
                IHashObject total = new HashObject();//合计行，满足某一横轴方向的总数量
                // total is a running sum per row and column. A matching item whose column the row
                // already holds adds its qty to the sum and stores the sum; a first match stores
                // its qty alone. So duplicates add up: items (红,S,2) and (红,S,3) give 红 S=5. A
                // non-matching item seen first sets that column to 0 in both, and a later match
                // then adds to that 0.
                foreach (IHashObject h1 in ptypeList)
                {
                    if (h.GetValue<string>("leftname") == h1.GetValue<string>("feature1"))
                    {
                        if (h.ContainsKey(h1.GetValue<string>("feature2")))
                        {
                            total[h1.GetValue<string>("feature2")] = total.GetValue<decimal>(h1.GetValue<string>("feature2"), 0) + h1.GetValue<decimal>("qty");
                            h[h1.GetValue<string>("feature2")] = total.GetValue<decimal>(h1.GetValue<string>("feature2"));
                        }
                        else
                        {
                            total[h1.GetValue<string>("feature2")] = h1.GetValue<decimal>("qty");
                            h[h1.GetValue<string>("feature2")] = h1.GetValue<string>("qty");
                        }
                    }
                    else
                    {
                        if (!h.ContainsKey(h1.GetValue<string>("feature2")))
                        {
                            total[h1.GetValue<string>("feature2")] = 0;
                            h[h1.GetValue<string>("feature2")] = 0;
                        }
                    }
                }
            }
            result["details"] = dt;
            return result;
        }
        /// <summary>
        /// Reads the parent's fullname within the current profile and throws 没有相应商品信息 when no row
        /// matches.
        /// </summary>
        private string GetParPtypeName(ulong parid)
        {
            string sql = "SELECT * FROM ptype WHERE id=@parid AND profileid=@profileid";
            DbHelper.AddParameter("@parid", parid);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject parptypeinfo = DbHelper.SelectFirstRow(sql);
            if (parptypeinfo == null)
                throw new Exception("没有相应商品信息");
            return parptypeinfo.GetValue<string>("fullname");
        }
    }

    /// <summary>
    /// Turns a set of rows into a comma-separated id list for SQL IN clauses. The trailing comma is
    /// trimmed, and an empty source gives an empty string.
    /// </summary>
    public class PType2DUtility
    {
        public static string PTypeIds(object[] datasource)
        {
            string ptypeids = string.Empty;
            foreach (IHashObject h in datasource)
            {
                ulong id;
                // Ids that do not parse as ulong are skipped, so ids 5, x and 7 give 5,7; the
                // other overloads append each id value as it stands.
                if (ulong.TryParse(Convert.ToString(h["id"]), out id))
                {
                    ptypeids += id + ",";
                }
            }
            ptypeids = ptypeids.TrimEnd(',');
            return ptypeids;
        }

        public static string PTypeIds(IHashObjectList datasource)
        {
            string ptypeids = string.Empty;
            foreach (IHashObject h in datasource)
            {
                ptypeids += h["id"] + ",";
            }
            ptypeids = ptypeids.TrimEnd(',');
            return ptypeids;
        }

        public static string PTypeIds(DataTable datasource)
        {
            string ptypeids = string.Empty;
            DataRowCollection datarows = datasource.Rows;
            foreach (DataRow i in datarows)
            {
                ptypeids += i["id"] + ",";
            }
            ptypeids = ptypeids.TrimEnd(',');
            return ptypeids;
        }

        public static string PTypeIds(DataRowCollection datasource)
        {
            string ptypeids = string.Empty;
            foreach (DataRow h in datasource)
            {
                ptypeids += h["id"] + ",";
            }
            ptypeids = ptypeids.TrimEnd(',');
            return ptypeids;
        }
    }
}
