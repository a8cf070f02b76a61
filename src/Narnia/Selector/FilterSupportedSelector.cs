/*
 * Base for selector windows that browse a tree level by level. Initialize reads the Add and
 * SelectClass request flags. RecordSelectedInfo remembers the last browsed parent under key names
 * supplied by the derived class, and ClearSelectedInfo removes matching session entries. Derived
 * pages such as DepartmentSelector read the remembered values back in their own Initialize.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Selector
{
    /// <summary>
    /// 支持层级状态查询的选择器窗口基类，里面实现了[返回上级]等相关功能
    /// </summary>
    [NeedLogin]
    public abstract class FilterSupportedSelector : Carpa.Web.Script.DbPage
    {
        /// <summary>
        /// 从[用户会话（Session）]中获得一个字符串，这个字符串是具体派生类的标识，用于记录上次选取位置的ParId
        /// </summary>
        protected abstract string LastSelectedParId_Key { get; }

        /// <summary>
        /// 从[用户会话（Session）]中获得一个字符串，这个字符串是具体派生类的标识，用于记录上次选取位置的ParTypeId
        /// </summary>
        protected virtual string LastSelectedParTypeId_Key { get { return "lastSelectedParId"; } }

        /// <summary>
        /// 具体派生类初始化时，应该调用本方法，以便[新增]以及[所有类别]能显示
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            object show_Add = Request.Params["Add"];
            object show_SelectClass = Request.Params["SelectClass"];
            // Each flag is true only when its value equals "true" ignoring case; a missing value
            // gives false.
            Context["showAdd"] = (show_Add != null) && (show_Add.ToString().ToLower() == "true");
            Context["showSelectClass"] = (show_SelectClass != null) && (show_SelectClass.ToString().ToLower() == "true");
        }

        /// <summary>
        /// 暂存选取位置相关的信息，注意该位置是针对特定类型的选择的
        /// </summary>
        /// <param name="parId"></param>
        [WebMethod]
        public void RecordSelectedInfo(ulong parId, string parTypeId)
        {
            // Without a key name there is nowhere to store the location, so the call throws.
            if (string.IsNullOrEmpty(LastSelectedParId_Key))
                throw new Exception("必须指定lastSelectedParId_Key！");
            this[LastSelectedParId_Key] = parId;
            this[LastSelectedParTypeId_Key] = parTypeId;
        }

        /// <summary>
        /// 清除所有记录的选取位置位置的信息
        /// </summary>
        public void ClearSelectedInfo()
        {
            List<string> keysToRemove = new List<string>();
            // Keys are matched by suffix, so any session key ending in either name is removed.
            // They are collected first because removing them inside this foreach would change the
            // collection being enumerated.
            foreach (string key in Session.Keys )
            {
                if (key.EndsWith(LastSelectedParId_Key) || key.EndsWith(LastSelectedParTypeId_Key))
                {
                    keysToRemove.Add(key);
                }
            }
            foreach (string key in keysToRemove)
            {
                Session.Remove(key);
            }
        }
    }
}
