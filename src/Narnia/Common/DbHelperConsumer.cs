/*
 * Base for helpers that query through a DbHelper handed to them; Create builds one and assigns the
 * helper in a single step.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Common
{
    public class DbHelperConsumer : IDbHelperConsumer
    {
        protected DbHelper dbHelper;

        /// <summary>
        /// T needs a public parameterless constructor and must implement IDbHelperConsumer, or the
        /// cast yields null and the assignment throws.
        /// </summary>
        public static T Create<T>(DbHelper dbHelper)
        {
            T consumer = Activator.CreateInstance<T>();
            IDbHelperConsumer theconsumer = consumer as IDbHelperConsumer;
            theconsumer.DbHelper = dbHelper;
            return consumer;
        }
        #region IDbHelperConsumer 成员

        public DbHelper DbHelper
        {
            get
            {
                return dbHelper;
            }
            set 
            {
                this.dbHelper = value;
            }
        }

        #endregion
    }
}
