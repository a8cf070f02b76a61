/*
 * Builds the result objects that goods-bill posting checks return to the client: plain "ok"
 * results, queued "hint" messages, and typed "error", "confirm", "negerror", "negconfirm" and
 * "inputcostprice" payloads wrapped in GoodsBillPostCheckException so that a check can stop
 * posting by throwing. Hints build up in a list on the instance and are sent only when
 * CreateResultList assembles the final list, placed ahead of the closing result. A counter
 * advanced by AddCheckIndex is stamped into the confirm-style payloads, so the client can tell
 * which check step produced the question.
 */
using System.Collections.Generic;

using Carpa.Web.Script;

namespace Narnia.Bill
{
    public abstract class AbstactGoodsBillHelper
    {
        protected AbstactGoodsBillHelper()
        {
        }

        /// <summary>
        /// Starts at zero and only grows through AddCheckIndex here; derived classes can also write
        /// it because it is protected.
        /// </summary>
        protected int checkIndex;

        public int CheckIndex
        {
            get { return checkIndex; }
        }

        public void AddCheckIndex()
        {
            checkIndex++;
        }
        protected IHashObject CreateOkResult()
        {
            IHashObject result = new HashObject();

            result["type"] = "ok";
            return result;
        }

        protected IHashObject CreateOkResult(IHashObject bill)
        {
            IHashObject result = new HashObject();

            result["type"] = "ok";
            // Copies only the bill's vchcode into the result, so the client learns which voucher
            // was saved.
            result["vchcode"] = bill["vchcode"];

            return result;
        }

        /// <summary>
        /// Belongs to the instance and is never cleared in this class, so every CreateResultList
        /// call on the same instance sends all hints added so far again.
        /// </summary>
        protected IHashObjectList hintResultList = new HashObjectList();

        protected void AddHintResult(string message, params object[] args)
        {
            IHashObject result = new HashObject();

            result["type"] = "hint";
            // The message is joined to the fixed prefix before formatting, so its {0}-style
            // placeholders are filled from args. For example, message "x {0}" with args "A" yields
            // the prefix followed by "x A". Literal braces in message must be doubled, or
            // string.Format throws.
            result["message"] = string.Format("【系统提示】\n\n" + message, args);

            hintResultList.Add(result);
        }

        protected IHashObjectList CreateResultList(IHashObject result)
        {
            HashObjectList list = new HashObjectList();

            // Hints are added first and the result last, so the client reads every hint before the
            // outcome.
            if (hintResultList.Count > 0)
            {
                list.AddRange(hintResultList);
            }

            list.Add(result);
            return list;
        }

        public GoodsBillPostCheckException CreateInputCostPrice(IHashObjectList data, string detailsName)
        {
            IHashObject result = new HashObject();

            result["type"] = "inputcostprice";
            result["detailsName"] = detailsName;
            result["data"] = data;
            // Records the current check step so that, after the cost prices are entered, the
            // client can say which check it is answering.
            result["checkIndex"] = checkIndex;

            return new GoodsBillPostCheckException(result);
        }

        /// <summary>
        /// 创建负毛利错误对象
        /// </summary>
        /// <param name="data"></param>
        /// <param name="forbidNegStock">是否禁止出现负库存</param>
        /// <returns></returns>
        public GoodsBillPostCheckException CreateNegError(IHashObjectList data, bool forbidNegStock)
        {
            IHashObject result = new HashObject();

            result["type"] = "negerror";
            result["data"] = data;
            // Unlike negconfirm, this payload carries no checkIndex, only the rows and whether
            // negative stock is forbidden.
            result["forbidNegStock"] = forbidNegStock;

            return new GoodsBillPostCheckException(result);
        }

        /// <summary>
        /// 创建负毛利错误对象（允许产生负库存）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public GoodsBillPostCheckException CreateNegError(IHashObjectList data)
        {
            // Calls the two-argument overload with forbidNegStock false, giving the variant that
            // still allows negative stock.
            return CreateNegError(data, false);
        }

        public GoodsBillPostCheckException CreateNegConfirm(IHashObjectList data)
        {
            IHashObject result = new HashObject();

            result["type"] = "negconfirm";
            result["data"] = data;
            result["checkIndex"] = checkIndex;

            return new GoodsBillPostCheckException(result);
        }

        public GoodsBillPostCheckException CreateError(string message)
        {
            IHashObject result = new HashObject();

            result["type"] = "error";
            result["message"] = message;

            return new GoodsBillPostCheckException(result);
        }

        public GoodsBillPostCheckException CreateConfirm(string message)
        {
            IHashObject result = new HashObject();

            result["type"] = "confirm";
            result["message"] = message;
            // A confirm carries the step index so that, once the user accepts, the client can say
            // which confirmation was given.
            result["checkIndex"] = checkIndex;

            return new GoodsBillPostCheckException(result);
        }
    }
}
