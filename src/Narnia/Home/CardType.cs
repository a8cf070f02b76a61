/*
 * Holds four values, a decimal amount, a string prefix, an integer month count and a string
 * description, in private fields exposed through public read-write properties, with no logic tying
 * them together.
 */
using System;
using System.Web;

namespace Narnia.Home
{
    public class CardType
    {
        /// <summary>
        /// 充值卡面值
        /// </summary>
        private Decimal money;

        /// <summary>
        /// 前缀
        /// </summary>
        private string prefix;

        /// <summary>
        /// 充值卡消费期限
        /// </summary>
        private int months;

        /// <summary>
        /// 描述
        /// </summary>
        private string description;

        /// <summary>
        /// The setter stores any decimal unchanged, so zero or negative amounts are accepted.
        /// </summary>
        public Decimal Money
        {
            get
            {
                return money;
            }
            set
            {
                money = value;
            }
        }

        public string Prefix
        {
            get
            {
                return prefix;
            }
            set
            {
                prefix = value;
            }
        }

        /// <summary>
        /// No range check is made, so zero or negative month counts pass through as given.
        /// </summary>
        public int Months
        {
            get
            {
                return months;
            }
            set
            {
                months = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        
        /// <summary>
        /// Fields keep their defaults until set: Money and Months are 0, and Prefix and Description
        /// are null, so readers must handle null strings.
        /// </summary>
        public CardType()
        { }
    }
}
