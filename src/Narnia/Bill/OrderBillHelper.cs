/*
 * Base for order bills, which reuse the goods bill pipeline in a shorter form and support neither
 * drafts nor stock posting.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public abstract class OrderBillHelper : GoodsBillHelper
    {
        public OrderBillHelper(DbHelper dbHelper, int vchtype) : base(dbHelper, vchtype) { }

        /// <summary>
        /// Same flow as the base Save, but without draft deletion, the period date check and
        /// update, or BillUtils.WriteDlyndxJ; unit records are written before the common data, and
        /// GoodsBillPostCheckException is handled the same way.
        /// </summary>
        public override IHashObjectList Save(IHashObject bill, bool newTransaction)
        {
            //在这里标记， 获取 __checkIndex 指的是快捷键F3保存草稿则为1 ， 而F4为0 
            checkIndex = AppUtils.FetchValue<int>(bill, "__checkIndex");
            if (newTransaction) dbHelper.BeginTransaction();
            try
            {
                Check_bill = bill.Clone();
                this.Validate(bill);
                AutoCreateSummary(bill);
                WriteVchLastUnit(bill);
                WriteCommonData(bill);
                ConvertDetailToLevel(bill);
                DoSave(bill);
                if (newTransaction) dbHelper.CommitTransaction();
                return CreateResultList(CreateOkResult(bill));
            }
            catch (Exception err)
            {
                if (newTransaction) dbHelper.RollbackTransaction();
                //草稿过账检查失败的话返回一个对象过去。走到这里的时候，事务已经回滚。
                if (err is GoodsBillPostCheckException)
                {
                    IHashObject result = ((GoodsBillPostCheckException)err).Result;
                    return CreateResultList(result);
                }
                else
                    throw;
            }
        }

        protected override void DoSaveDraft(IHashObject bill)
        {
            // Drafts are not allowed for order bills, so SaveDraft always ends in this exception.
            throw new Exception("进货订单没有DoSaveDraft操作！");
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return null;
        }

        /// <summary>
        /// Leaves out the opening-state and opening-date checks of the base validation; Validate
        /// still adds the stock permission checks afterwards.
        /// </summary>
        protected override void DoValidate(IHashObject bill)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            AppUtils.CheckExpireDate(dbHelper);
            CheckInputEType(bill);
            CheckBaseInfos(bill);
        }
    }
}
