/*
 * Process-wide cache that maps company names to profile and server connection details read from
 * the master database. The lazily created Default instance loads every company row when it is
 * built. FindProfileInfo looks a name up in that table and, on a miss, RefreshMemory reads that
 * one company from the database and appends it. The static add_lock serializes reads and appends
 * on the shared DataTable, while the per-name locks from LocksContainer keep two threads from
 * loading the same company twice.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Database;

namespace Narnia
{
    public class CompanyCacheManager
    {
        /// <summary>
        /// Holds one lock object per company name; entries are never removed.
        /// </summary>
        private static LocksContainer locks = new LocksContainer();
        private static object add_lock = new object();
        private DataTable cacheTable;
        private static object init_lock = new object();
        private static CompanyCacheManager default_instance;

        public static CompanyCacheManager Default
        {
            get
            {
                // Double-checked creation: the inner null test stops two threads that both saw
                // null from each building an instance, so the full table load runs once.
                if (default_instance == null)
                {
                    lock (init_lock)
                    {
                        if (default_instance == null)
                        {
                            default_instance = new CompanyCacheManager();
                        }
                    }
                }
                return default_instance;
            }
        }

        public CompanyCacheManager()
        {
            this.cacheTable = this.InitCacheFromDB();
        }

        /// <summary>
        /// The left joins keep companies that have no profile or server, leaving those columns
        /// null.
        /// </summary>
        private DataTable InitCacheFromDB()
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                return dbHelper.ExecuteSQL(
                    @"select c.id as companyid, c.name as companyname, 
                          p.id as profileid, p.databasename,
                          s.hostaddress,s.username,s.password 
                        from company c 
                           left join profile p on c.id=p.companyid
                           left join server s on p.serverid=s.id ");
            }
        }

        /// <summary>
        /// Returns the cached row or falls back to the database; a company missing there makes
        /// ReadFromDB throw, so this never returns null.
        /// </summary>
        public DataRow FindProfileInfo(string companyName)
        {
            DataRow row = this.FindInMemory(companyName);
            if (row != null) return row;
            return this.RefreshMemory(companyName);
        }

        public DataRow FindInMemory(string companyName)
        {
            DataRow[] rows;
            lock (add_lock)
            {
                // Single quotes are doubled for the filter expression, so O'Neil becomes
                // companyName='O''Neil'; a null name searches for the empty string.
                rows = this.cacheTable.Select(string.Format("companyName='{0}'", (companyName ?? string.Empty).Replace("'", "''")));
            }
            // More than one cached match is treated as a data error and thrown.
            if (rows.Length > 1) // throw a exception 
                throw new Exception(string.Format("{0}公司名重复！请与青禾科技联系。", companyName));
            if (rows.Length == 0) return null;
            return rows[0];
        }

        private DataRow ReadFromDB(string companyName)
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.AddParameter("@companyName", companyName);
                DataTable tmp = dbHelper.ExecuteSQL(
                    @"select c.id as companyid, c.name as companyname, 
                          p.id as profileid, p.databasename,
                          s.hostaddress,s.username,s.password 
                        from company c 
                           left join profile p on c.id=p.companyid
                           left join server s on p.serverid=s.id 
                        where c.name=@companyName"); //此信息是公司号对应的信息
                // Zero rows throws a not-found error, and more than one throws a duplicate error,
                // so exactly one row is returned.
                if (tmp.Rows.Count == 0)
                    throw new Exception(string.Format("找不到【{0}】公司！", companyName));
                if (tmp.Rows.Count > 1) // throw a exception 
                    throw new Exception(string.Format("{0}公司名重复！请与青禾科技联系。", companyName));
                return tmp.Rows[0];
            }
        }

        public DataRow RefreshMemory(string companyName)
        {
            //针对不同的公司名进行加锁
            object ocompanyname = locks.GetLock(companyName);
            lock (ocompanyname)
            {
                //再次读取，避免多线程冲突
                DataRow row = this.FindInMemory(companyName); //在内存中的公司信息
                if (row != null) //防止添加记录重复
                    return row;

                row = this.ReadFromDB(companyName); //公司信息
                // The append takes add_lock, the same lock FindInMemory holds while selecting, so
                // Select never runs while rows are being added.
                lock (add_lock)
                {
                    DataRow nrow = this.cacheTable.NewRow();
                    // Values are copied into a new row, since a row of the temporary result table
                    // cannot be added to cacheTable directly.
                    nrow.ItemArray = row.ItemArray;
                    this.cacheTable.Rows.Add(nrow); //添加该条记录
                }
                // Returns the row from the temporary table; later lookups find the cached copy
                // instead.
                return row;
            }
        }
    }
}
