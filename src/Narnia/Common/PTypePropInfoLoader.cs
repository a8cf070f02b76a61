/*
 * Loads the current profile's product property settings from ptype_prop into a serializable lookup
 * keyed by property id. Load(dbHelper) reads every row and stores its id, title, enabled flag and
 * shared flag. The parameterless overload opens and disposes its own connection. Lookups by id
 * return false or an empty string for unknown ids, and lookups by title match only enabled
 * properties.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Common
{
    public class PTypePropInfoLoader
    {
        public static PTypePropInfos Load(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList propInfos = dbHelper.Select("select * from ptype_prop where profileid=@profileid");
            PTypePropInfos infos = new PTypePropInfos();
            foreach (IHashObject o in propInfos)
            {
                infos.Add(o.GetValue<ulong>("id"), o.GetValue<string>("title"), o.GetValue<bool>("enabled"), o.GetValue<bool>("taobao_shared"));
            }
            return infos;
        }

        public static PTypePropInfos Load()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                return PTypePropInfoLoader.Load(dbHelper);
            }
        }
    }

    [Serializable]
    public class PTypePropInfos
    {
        Dictionary<ulong, PTypePropInfo> infos = new Dictionary<ulong, PTypePropInfo>();

        public void Add(ulong propId, string propTitle, bool enabled, bool shared)
        {
            PTypePropInfo info = new PTypePropInfo();
            info.PropID = propId;
            info.PropTitle = propTitle;
            info.Enabled = enabled;
            info.Shared = shared;

            // Dictionary.Add throws on a duplicate key, so two rows with the same id stop the
            // load.
            this.infos.Add(propId, info);
        }

        public bool GetPropEnabled(ulong propId)
        {
            if (!this.infos.ContainsKey(propId)) return false;
            return this.infos[propId].Enabled;
        }

        public string GetPropTitle(ulong propId)
        {
            if (!this.infos.ContainsKey(propId)) return string.Empty;
            return this.infos[propId].PropTitle;
        }

        public bool GetPropShared(ulong propId)
        {
            if (!this.infos.ContainsKey(propId)) return false;
            return this.infos[propId].Shared;
        }

        /// <summary>
        /// True if any of property ids 1, 2 or 3 is enabled; other ids are not checked.
        /// </summary>
        public bool GetPropEnabled()
        {
            for (ulong i = 1; i <= 3; i++)
            {
                if (GetPropEnabled(i)) return true;
            }

            return false;
        }

        public bool Exists(string propTitle)
        {
            foreach (KeyValuePair<ulong, PTypePropInfo> pair in this.infos)
            {
                PTypePropInfo info = pair.Value;
                // The title comparison is exact and case-sensitive.
                if (info.PropTitle == propTitle && info.Enabled) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the key of the first enabled match in dictionary order, or 0 when none matches;
        /// disabled properties with that title are ignored, as in Exists.
        /// </summary>
        public ulong GetPropId(string propTitle)
        {
            foreach (KeyValuePair<ulong, PTypePropInfo> pair in this.infos)
            {
                PTypePropInfo info = pair.Value;
                if (info.PropTitle == propTitle && info.Enabled)
                    return pair.Key;
            }
            return 0;
        }

    }

    /// <summary>
    /// Plain data holder, stored once per id in PTypePropInfos.
    /// </summary>
    [Serializable]
    public class PTypePropInfo
    {
        public ulong PropID;
        public string PropTitle;
        public bool Enabled;//是否启用
        public bool Shared;//是否共享
    }
}
