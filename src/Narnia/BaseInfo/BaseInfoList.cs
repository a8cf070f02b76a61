/*
 * Copies the three protected fields into Context under keys with the same names. A field left
 * unset goes through as null, or 0 for initParId.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 基本信息树形列表页的基类：子类设置标题和根节点后调用 base.Initialize()
    /// </summary>
    [NeedLogin]
    public class BaseInfoList : DbPage
    {
        protected string baseInfoCaption;
        protected ulong initParId;
        protected string initParTypeId;

        public override void Initialize()
        {
            Context["baseInfoCaption"] = baseInfoCaption;
            Context["initParId"] = initParId;
            Context["initParTypeId"] = initParTypeId;
        }
    }
}
