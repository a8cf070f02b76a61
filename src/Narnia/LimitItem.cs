/*
 * Models one permission entry with four actions: view, insert or execute, edit or delete, and
 * print. Each action is kept as a granted flag and an enable flag. The constructor reads the
 * enable flags from a key, and SetLimit later grants an action only when the user's key allows it
 * and the action is enabled. Clone gives a copy that can be changed without touching the original.
 */
using System;
using Carpa;


namespace Narnia
{
    public class LimitItem
    {
        public LimitType Type;
        public LimitSubType SubType;
        public LimitName LimitName;
        public string Name = string.Empty;
        public bool View = false;
        public bool ViewEnable = false;
        public bool Print = false;
        public bool PrintEnable = false;
        public bool InsertExecute = false;
        public bool InsertExecuteEnable = false;
        public bool EditDelete = false;
        public bool EditDeleteEnable = false;
        public bool Post = false;
        public int BuildIndex = 0;
        /// <summary>
        /// Key positions are 0 view, 1 insert or execute, 2 edit or delete and 3 print; '0'
        /// disables an action and any other character enables it. Each listed type reads position
        /// 3, so the key needs at least four characters. Any other type leaves every enable flag
        /// false.
        /// </summary>
        public LimitItem(string name, string enablekey, LimitType type,LimitSubType limitclass, int index, LimitName limitname)
        {
            Name = name;
            BuildIndex = index;
            this.SubType = limitclass;
            this.LimitName = limitname;
            this.Type = type;
            if (type == LimitType.Bill)
            {
                View = false;
                InsertExecute = false;
                Post = false;
                Print = false;
                ViewEnable = (enablekey[0] == '0' ? false : true);
                InsertExecuteEnable = (enablekey[1] == '0' ? false : true);
                EditDeleteEnable = (enablekey[2] == '0' ? false : true);
                PrintEnable = (enablekey[3] == '0' ? false : true);
            }
            else if (type == LimitType.Report)
            {
                View = false;
                Print = false;
                ViewEnable = (enablekey[0] == '0' ? false : true);
                PrintEnable = (enablekey[3] == '0' ? false : true);
            }
            else if (type == LimitType.Other)
            {
                View = false;
                InsertExecute = false;
                Post = false;
                Print = false;
                ViewEnable = (enablekey[0] == '0' ? false : true);
                InsertExecuteEnable = (enablekey[1] == '0' ? false : true);
                EditDeleteEnable = (enablekey[2] == '0' ? false : true);
                PrintEnable = (enablekey[3] == '0' ? false : true);
            }
        }
        /// <summary>
        /// A null or empty key leaves the flags unchanged. Example for Other: enable key 1011 with
        /// item key 1111 gives View true, InsertExecute false, EditDelete true and Print true.
        /// </summary>
        public void SetLimit(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey))
                return;
            if (this.Type == LimitType.Bill)
            {
                View = (itemKey[0] == '0' ? false : (ViewEnable ? true : false));
                InsertExecute = (itemKey[1] == '0' ? false : (InsertExecuteEnable ? true : false));
                Post = (itemKey[2] == '0' ? false : (EditDeleteEnable ? true : false));
                Print = (itemKey[3] == '0' ? false : (PrintEnable ? true : false));
            }
            else if (this.Type == LimitType.Report)
            {
                View = (itemKey[0] == '0' ? false : (ViewEnable ? true : false));
                Print = (itemKey[3] == '0' ? false : (PrintEnable ? true : false));
            }
            else if (this.Type == LimitType.Other)
            {
                View = (itemKey[0] == '0' ? false : (ViewEnable ? true : false));
                InsertExecute = (itemKey[1] == '0' ? false : (InsertExecuteEnable ? true : false));
                EditDelete = (itemKey[2] == '0' ? false : (EditDeleteEnable ? true : false));
                Print = (itemKey[3] == '0' ? false : (PrintEnable ? true : false));
            }
        }

        public LimitItem Clone()
        {
            // MemberwiseClone copies each field, and every field is a value type or a string, so
            // changing the clone's flags leaves the source unchanged.
            return (LimitItem)this.MemberwiseClone();
        }
    }
}
