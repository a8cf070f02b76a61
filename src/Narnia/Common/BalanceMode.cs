using System;

namespace Narnia.Common
{
    /// <summary>
    /// 往来结算方式（系统配置 balanceMode；产品支持按单结算时默认 0）
    /// </summary>
    public enum BalanceMode
    {
        Bill = 0 //按单结算
    }

    /// <summary>
    /// 后台任务的执行体，由 TaskAgent.Execute 在线程池中调用
    /// </summary>
    public delegate void ExecuteHandler(TaskAgent agent);

    /// <summary>
    /// 可由 DbHelperConsumer.Create 注入 DbHelper 的对象
    /// </summary>
    public interface IDbHelperConsumer
    {
        Carpa.Web.Script.DbHelper DbHelper { get; set; }
    }
}
