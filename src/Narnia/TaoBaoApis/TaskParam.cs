/*
 * A mutable set of client, session, request and untyped scratch values handed to a download
 * thread.
 */
using Taobao.Top.Api;

namespace Narnia.TaoBaoApis
{
    /// <summary>
    /// 提交到下载线程的参数
    /// </summary>
    public class TaskParam
    {
        public TopJsonRestClient topClient;

        public string sessionKey;

        public object requestParam;

        public object tempData;

        public object tempData2;

        public bool state;
    }
}
