/*
 * Copies data between plain objects and HashObject dictionaries by reflection. Both directions
 * gather a type's public instance properties and then its public fields into a map keyed by the
 * lowercased member name. Each member is wrapped in an accessor so properties and fields are read
 * and written alike. ConvertFrom walks that map, while ConvertTo walks the dictionary's keys. Both
 * treat value types and strings as scalars, recurse into lists element by element and into other
 * members as nested objects, and reject members typed as an interface.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Collections;

namespace Narnia.Other
{

    /// <summary>
    /// 将对象和HashObject之间转换辅助类
    /// </summary>
    public class HashObjectConverter
    {

        /// <summary>
        /// Common view over a PropertyInfo or FieldInfo, giving the member's type and get and set
        /// on a given instance.
        /// </summary>
        private interface IPropAccessor
        {
            Type Type { get; }
            void SetValue(object obj, object value);
            object GetValue(object obj);
        }

        private class PropAccessor : IPropAccessor
        {
            private PropertyInfo prop;

            public PropAccessor(PropertyInfo prop)
            {
                this.prop = prop;
            }

            #region IPropAccessor 成员

            public Type Type
            {
                get { return prop.PropertyType; }
            }

            public void SetValue(object obj, object value)
            {
                prop.SetValue(obj, value, null);
            }

            public object GetValue(object obj)
            {
                return prop.GetValue(obj, null);
            }

            #endregion
        }

        private class FieldAccessor : IPropAccessor
        {
            private FieldInfo field;

            public FieldAccessor(FieldInfo prop)
            {
                this.field = prop;
            }

            #region IPropAccessor 成员

            public Type Type
            {
                get { return field.FieldType; }
            }

            public void SetValue(object obj, object value)
            {
                field.SetValue(obj, value);
            }

            public object GetValue(object obj)
            {
                return field.GetValue(obj);
            }

            #endregion
        }

        public static IHashObject ConvertFrom(object obj)
        {
            // Result keys are the lowercased member names, so a property Name is stored under
            // name.
            IDictionary<string, IPropAccessor> propInfos = new Dictionary<string, IPropAccessor>();

            // Properties are loaded before fields, so when a property and a field share a
            // lowercased name, the property wins and the field is ignored.
            LoadPropertyInfos(obj.GetType(), propInfos);
            LoadFieldInfos(obj.GetType(), propInfos);

            HashObject result = new HashObject();
            foreach (KeyValuePair<string, IPropAccessor> item in propInfos)
            {
                string name = item.Key;
                IPropAccessor accessor = item.Value;
                if (accessor.Type.IsInterface) throw new Exception("对象属性不支持接口类型！");
                // Nullable value types count as value types here, so a null int? is stored as
                // null.
                if (accessor.Type.IsValueType || accessor.Type == typeof(string)) result[name] = accessor.GetValue(obj);
                else if (accessor.Type.GetInterface("IList") != null)
                {
                    // A member whose type implements IList, arrays included, becomes a
                    // HashObjectList holding one converted HashObject per element.
                    IHashObjectList list = new HashObjectList();
                    IList propList = (IList)accessor.GetValue(obj);
                    result[name] = list;
                    foreach (object innerObject in propList)
                    {
                        list.Add(ConvertFrom(innerObject));
                    }
                }
                else
                {
                    // Any other member type is converted recursively into a nested HashObject.
                    result[name] = ConvertFrom(accessor.GetValue(obj));
                }
            }

            return result;
        }

        public static T ConvertTo<T>(IHashObject data)
        {
            return (T)ConvertTo(typeof(T), data);
        }

        /// <summary>
        /// The type needs a public parameterless constructor for Activator.CreateInstance. Keys in
        /// data with no matching member are skipped, and members with no key keep their default
        /// values.
        /// </summary>
        public static object ConvertTo(Type type, IHashObject data)
        {
            object result = Activator.CreateInstance(type);

            IDictionary<string, IPropAccessor> propInfos = new Dictionary<string, IPropAccessor>();

            LoadPropertyInfos(type, propInfos);
            LoadFieldInfos(type, propInfos);

            foreach (KeyValuePair<string, object> item in data)
            {
                // Matching ignores case because both sides are lowercased: a key of NAME or Name
                // fills a member named Name.
                string name = item.Key.ToLower();
                object value = item.Value;
                if (!propInfos.ContainsKey(name)) continue;

                IPropAccessor accessor = propInfos[name];
                if (accessor.Type.IsInterface) throw new Exception("对象属性不支持接口类型！");
                // For a nullable member, a null value is stored as null. Otherwise the value goes
                // through Convert.ChangeType to the member type, or to T for Nullable<T>, so the
                // string 5 becomes the int 5.
                if (accessor.Type.IsValueType || accessor.Type == typeof(string)) accessor.SetValue(result, value == null && Nullable.GetUnderlyingType(accessor.Type) != null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(accessor.Type) ?? accessor.Type));
                else if (accessor.Type.GetInterface("IList") != null && accessor.Type.IsGenericType)
                {
                    // Only generic list types reach here. A new instance of the member type is
                    // created and assigned, then filled with one object of its first generic
                    // argument for each incoming HashObject.
                    IList list = (IList)Activator.CreateInstance(accessor.Type);
                    accessor.SetValue(result, list);
                    Type innerType = accessor.Type.GetGenericArguments()[0];
                    foreach (object innerObject in (IList)value)
                    {
                        list.Add(ConvertTo(innerType, (IHashObject)innerObject));
                    }
                }
                else
                {
                    // Other members are built from a nested HashObject by a recursive call.
                    object innerObject = ConvertTo(accessor.Type, (IHashObject)value);
                    accessor.SetValue(result, innerObject);
                }
            }

            return result;

        }
        /// <summary>
        /// An accessor is added only for names not yet present, so the first member under a
        /// lowercased name is the one kept.
        /// </summary>
        private static void LoadPropertyInfos(Type objectType, IDictionary<string, IPropAccessor> container)
        {
            PropertyInfo[] propInfos = objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo prop in propInfos)
            {
                string name = prop.Name.ToLower();
                if (!container.ContainsKey(name)) container.Add(name, new PropAccessor(prop));
            }
        }

        private static void LoadFieldInfos(Type objectType, IDictionary<string, IPropAccessor> container)
        {
            FieldInfo[] fieldInfos = objectType.GetFields(BindingFlags.Public | BindingFlags.Instance);

            foreach (FieldInfo field in fieldInfos)
            {
                string name = field.Name.ToLower();
                if (!container.ContainsKey(name)) container.Add(name, new FieldAccessor(field));
            }

        }

    }
}
