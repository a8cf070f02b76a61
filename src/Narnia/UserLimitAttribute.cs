/*
 * The attribute can mark fields only; it just stores four settable values and has no logic.
 */
using System;

namespace Narnia
{
    /// <summary>
    /// 权限分组：标在 LimitName 的成员上，给出它（及其后未标的成员）的分组、类型和子类型
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UserLimitAttribute : Attribute
    {
        public string Alias { get; set; }
        public LimitType LimitType { get; set; }
        public LimitSubType LimitSubType { get; set; }
        public string SwitchCode { get; set; }
    }
}
