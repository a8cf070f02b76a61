/*
 * Wraps the lend/borrow query as a pageable data source. The constructor stores the mode in
 * serializable query params, and DoQuery hands those params to IniLendBorrowHelper and keeps the
 * resulting table. qty and total are registered as summary columns.
 */
using System;
using System.Data;
using Carpa.Web.Script;

[Serializable]
public class IniLendBorrowParams
{
    public string mode = "";
}

[Serializable]
public class IniLendBorrowPagerSource : DbPagerDataSource<IniLendBorrowParams>
{
    /// <summary>
    /// Kept out of serialization; DoQuery assigns it again on each query.
    /// </summary>
    [NonSerialized]
    DataTable dataTable = null;
    public IniLendBorrowPagerSource(string connectionString, string mode)
        : base(connectionString)
    {
        queryParams = new IniLendBorrowParams();
        queryParams.mode = mode;
    }

    #region Overrides of DbPagerDataSource<IniLendBorrowParams>

    protected override DataTable DoQuery(DbHelper dbHelper)
    {
        IniLendBorrowHelper helper = new IniLendBorrowHelper(dbHelper);
        return dataTable = helper.Query(queryParams);
    }

    public override void AddSummaryItems(SummaryItemCollection items)
    {
        items.Add("qty");
        items.Add("total");
        base.AddSummaryItems(items);
    }

    #endregion
}
