/*
 * Supplies contact rows for a picker grid by copying what ContactorSelectorHelper.QueryContactors
 * returns into a fixed six-column table. It also changes the grid layout so that the fullname
 * column appears only when selectRange is not "Contactor".
 */
using System;
using System.Data;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Sms
{
    [Serializable]
    public class ContatorDataSource : DbPagerDataSource<QParam>, IPagerDataColumnExpand
    {
        public void ExpandColumn(ColumnExpandInfo info)
        {
            info.Name = "layoutColumns";
            // For any range other than "Contactor", a caption and the fullname field are added to
            // the layout. For "Contactor", the fullname field is removed.
            if (this.queryParams.selectRange != "Contactor")
            {
                info.Captions.Add("单位");
                info.DataFields.Add("fullname");
            }
            else
            {
                info.DataFields.Remove("fullname");
            }
        }

        public ContatorDataSource(string connstr, QParam q)
            : base(connstr)
        {
            this.queryParams = q;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            DataTable dt = new DataTable();
            // Columns added by name alone are string-typed, so every value except selected is
            // stored as text.
            dt.Columns.Add("id");
            dt.Columns.Add("person");
            dt.Columns.Add("mobile");
            dt.Columns.Add("fullname");
            dt.Columns.Add("selected", typeof(bool));
            dt.Columns.Add("namepy");

            ContactorSelectorHelper linkMan = new ContactorSelectorHelper(dbHelper);
            IHashObjectList obj = linkMan.QueryContactors(this.queryParams.selectRange, this.queryParams.filterStr, this.queryParams.filterMode);
            // Each item is cast to HashObject as it is enumerated, and the six fields are copied
            // over by name.
            foreach (HashObject item in obj)
            {
                DataRow tmpDr = dt.NewRow();
                tmpDr["id"] = item["id"];
                tmpDr["person"] = item["person"];
                tmpDr["mobile"] = item["mobile"];
                tmpDr["fullname"] = item["fullname"];
                tmpDr["selected"] = item["selected"];
                tmpDr["namepy"] = item["namepy"];
                dt.Rows.Add(tmpDr);
            }
            return dt;
        }
    }
}
