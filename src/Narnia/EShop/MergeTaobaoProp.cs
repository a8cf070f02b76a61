/*
 * Regroups a list of Taobao property entries so that properties whose taobao_pnames contain a
 * colour or size keyword are gathered under one group entry per root name. The groups start empty;
 * each input property then either stays separate because it contains an excluded name such as
 * 机身颜色, joins the first root group with a matching keyword, or stays separate for lack of a match.
 * A final pass turns each filled group's joined names into its pnames and title and drops entries
 * whose pnames are empty, which removes groups nobody joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class MergeTaobaoProp
    {
        /// <summary>
        /// 属性若包含key的名称则归类到value指向的根属性里
        /// A new dictionary is built on every read, so callers always see just the
        /// colour and size groups.
        /// </summary>
        private static Dictionary<string, string[]> RootPropName
        {
            get
            {
                Dictionary<string, string[]> rootPropName = new Dictionary<string, string[]>();
                string[] colorPropName = { "颜色" };
                rootPropName.Add("颜色", colorPropName);
                string[] sizePropName = { "尺码", "身高", "年龄", "尺寸" };
                rootPropName.Add("尺码", sizePropName);
                return rootPropName;
            }
        }
        /// <summary>
        /// 含此名称的属性不归类到根属性中
        /// </summary>
        private static string[] notIncludePropName = { "机身颜色" };
        /// <summary>
        /// 含此属性ID的属性不归类到根属性中
        /// </summary>
        private static UInt64[] notIncludePropId = { };
        /// <summary>
        /// Result order is the kept group entries first, in root-name order, then the unmerged
        /// properties in input order. Example with input entries that carry no lists of their own:
        /// pnames 机身颜色, 颜色分类 and 材质 give a colour group titled 颜色分类, then 机身颜色, then 材质; the empty
        /// size group is dropped.
        /// </summary>
        public static HashObjectList GetMergeTaobaoProp(HashObjectList propList)
        {
            HashObjectList ret = new HashObjectList();
            //初始化根属性类
            foreach (string propNameKey in RootPropName.Keys)
            {
                string propName = propNameKey;
                HashObject ho = new HashObject();
                ho["checked"] = 0;//全选checkbox
                ho["id"] = DbHelper.NewCuid();
                ho["title"] = propName;
                // Starts empty; each joined property's names are appended with a trailing 、
                // separator, and a group still empty at the end is dropped.
                ho["taobao_pnames"] = "";
                ho["is_used"] = false;
                ho["taobao_pnamelist"] = new HashObjectList();
                ret.Add(ho);
            }
            foreach (HashObject prop in propList)
            {//将属性一个个往根属性上面收
                bool isNotIncludeProp = false;
                bool isHaved = false;
                // The exclusion test runs before the group test, so 机身颜色 stays separate even
                // though it contains the colour keyword 颜色.
                foreach (string key in notIncludePropName)
                {
                    if (prop["taobao_pnames"].ToString().Contains(key))
                    {
                        ret.Add(prop);
                        isNotIncludeProp = true;
                        break;
                    }
                }
                if (isNotIncludeProp)
                {
                    continue;//退出循环，继续处理下一个属性。
                }
                foreach (KeyValuePair<string, string[]> rootKV in RootPropName)
                {
                    // A property joins at most one group: once it has matched, later root names
                    // are not tried.
                    if (isHaved)
                    {
                        break;
                    }
                    foreach (string propName in rootKV.Value)
                    {
                        if (prop["taobao_pnames"].ToString().Contains(propName))
                        {
                            // A property that already carries a non-empty list contributes that
                            // list's entries, flattening one level; otherwise the property itself
                            // becomes a member.
                            if (prop["taobao_pnamelist"] is HashObjectList && (prop["taobao_pnamelist"] as HashObjectList).Count > 0)
                                (ret.Find("title", rootKV.Key)["taobao_pnamelist"] as HashObjectList).AddRange(prop["taobao_pnamelist"] as HashObjectList);
                            else
                                (ret.Find("title", rootKV.Key)["taobao_pnamelist"] as HashObjectList).Add(prop);
                            isHaved = true;
                            // Group entries are still found by their root-name title here, because
                            // titles change only in the final pass.
                            var dataRow = ret.Find("title", rootKV.Key);
                            dataRow["taobao_pnames"] = "" + dataRow["taobao_pnames"] + prop["taobao_pnames"] + "、";
                            break;
                        }
                    }
                }
                if (isHaved)
                {
                    continue;
                }
                ret.Add(prop);
            }
            HashObjectList newRet = new HashObjectList();
            foreach (HashObject prop in ret)
            {
                // An incoming property without a "taobao_pnamelist" list is kept as it is.
                if (prop["taobao_pnamelist"] is HashObjectList && (prop["taobao_pnamelist"] as HashObjectList).Count > 0)
                {
                    // Trimming drops the trailing 、 and the title becomes the first joined name;
                    // for example 尺码、身高、 becomes 尺码、身高 with title 尺码.
                    prop["taobao_pnames"] = prop["taobao_pnames"].ToString().Trim('、');
                    prop["title"] = prop["taobao_pnames"].ToString().Split('、')[0];
                }
                // Entries with empty pnames, including groups that no property joined, are left
                // out of the result.
                if (string.IsNullOrEmpty(prop["taobao_pnames"].ToString()))
                    continue;
                newRet.Add(prop);
            }
            return newRet;
        }
    }
}
