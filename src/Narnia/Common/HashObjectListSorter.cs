/*
 * Sorts a HashObjectList in place by one field and returns that same list. The comparison is
 * chosen from the runtime type of the field's value in the first element. Strings, ints, decimals,
 * ulongs and DateTimes are supported, and descending order swaps the two operands instead of
 * negating the result. For any other type, the list comes back in its original order.
 */
using System;

using Carpa.Web.Script;

namespace Narnia.Common
{
    public class HashObjectListSorter
    {
        /// <summary>
        /// The caller's list is held by reference, so Sort reorders the caller's own list.
        /// </summary>
        private HashObjectList _aimList = null;
        public HashObjectListSorter(HashObjectList list)
        {
            _aimList = list;
        }
        /// <summary>
        /// 排序方法
        /// </summary>
        /// <param name="field">排序字段</param>
        /// <param name="Ascending">升序还是降序(true --- 升序)</param>
        /// <returns></returns>
        public IHashObjectList Sort(string field,bool Ascending)
        {
            //判断排序类型
            if (_aimList.Count == 0)
                return _aimList;

            // Only the first element decides the comparison type; if its value for the field is
            // null, GetType throws a NullReferenceException.
            Type type = _aimList[0][field].GetType();
            return CheckFieldType(field, Ascending, type);
        }
        private HashObjectList CheckFieldType(string field, bool Ascending, Type type)
        {
            //字符串类型排序
            if (type == typeof(string))
            {
                // string.Compare orders a null string before any non-null one, so null values go
                // first when ascending and last when descending.
                _aimList.Sort(delegate(IHashObject obj1, IHashObject obj2)
                {
                    if (Ascending)
                        return string.Compare(obj1.GetValue<string>(field), obj2.GetValue<string>(field));
                    else
                        return string.Compare(obj2.GetValue<string>(field), obj1.GetValue<string>(field));                   
                });    
            }
            else if (type == typeof(int)) //整型
            {
                // The sign of the difference gives the order; for example, 3 - 7 = -4 puts 3
                // before 7 when ascending.
                _aimList.Sort(delegate(IHashObject obj1, IHashObject obj2)
                {
                    if (Ascending)
                        return obj1.GetValue<int>(field) - obj2.GetValue<int>(field);
                    else
                        return obj2.GetValue<int>(field) - obj1.GetValue<int>(field);
                });     
            }
            else if (type == typeof(decimal))   //十进制decimal类型(钱--推荐)
            {
                _aimList.Sort(delegate(IHashObject obj1, IHashObject obj2)
                {
                    if (Ascending)
                        return obj1.GetValue<decimal>(field).CompareTo(obj2.GetValue<decimal>(field));
                    else
                        return obj2.GetValue<decimal>(field).CompareTo(obj1.GetValue<decimal>(field));
                });  
            }
            else if (type == typeof(ulong))  //UInt64
            {
                _aimList.Sort(delegate(IHashObject obj1, IHashObject obj2)
                {
                    if (Ascending)
                        return obj1.GetValue<ulong>(field).CompareTo(obj2.GetValue<ulong>(field));
                    else
                        return obj2.GetValue<ulong>(field).CompareTo(obj1.GetValue<ulong>(field));
                }); 
            }
            else if (type == typeof(DateTime))  //时间
            {
                _aimList.Sort(delegate(IHashObject obj1, IHashObject obj2)
                {
                    if (Ascending)
                        return obj1.GetValue<DateTime>(field).CompareTo(obj2.GetValue<DateTime>(field));
                    else
                        return obj2.GetValue<DateTime>(field).CompareTo(obj1.GetValue<DateTime>(field));
                }); 
            }

            // Types not matched above fall through to here with the list untouched.
            return _aimList;
        }
        private int CompareItem<T>(IHashObject obj1, IHashObject obj2,string field,bool Ascending)
        {
            return 0;
        }
    }
}
