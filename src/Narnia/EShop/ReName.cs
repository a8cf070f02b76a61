/*
 * Page that puts its incoming data into the context and saves renames through ReNameHelper in one
 * transaction, rolling back and rethrowing if the save fails.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Logging;

namespace Narnia.EShop
{
	public class ReName : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			// Each element of the data parameter must be a HashObject, or the foreach cast throws.
			object[] objs=pageParams["data"] as object[];
			HashObjectList list = new HashObjectList();
			foreach (HashObject item in objs)
			{
				list.Add(item);
			}
			Context["data"]=list;
		}

		[WebMethod]
		public void Save(HashObjectList data,bool isDeletePtype)
		{
			try
			{
				ReNameHelper helper = new ReNameHelper(this.DbHelper);
				this.DbHelper.BeginTransaction();
				helper.Save(data, isDeletePtype);
				this.DbHelper.CommitTransaction();
			}
			catch (Exception ex)
			{
				this.DbHelper.RollbackTransaction();
				throw ex;
			}
		}


	}
}
