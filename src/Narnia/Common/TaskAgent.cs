/*
 * Runs a handler delegate in the background and lets other threads follow its progress. Execute
 * starts the handler asynchronously with this agent as its argument. The handler can append or
 * rewrite numbered progress messages, check IsStop, and leave output in ReturnObj, TempObject and
 * ErrorTradeList. When the handler ends, AsyncCall completes the call, records any exception
 * message as a progress message and sets Finished. Stop only raises a flag; the handler has to
 * poll IsStop to react.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Common
{
    [Serializable]
    public class TaskAgent
    {

        private volatile bool isFinish = false;
        private volatile bool isStop = false;

        /// <summary>
        /// Last issued message id. It is incremented under lock, so ids are unique and increase
        /// from 1.
        /// </summary>
        private volatile int msgId = 0;

        private IHashObject returnObj = new HashObject();
        private IHashObject tempObject = new HashObject();
        private IHashObjectList errorTradeList = new HashObjectList();

        public IHashObjectList ErrorTradeList
        {
            get { return errorTradeList; }
            set { errorTradeList = value; }
        }
        
        public IHashObject TempObject
        {
            get { return tempObject; }
            set { tempObject = value; }
        }
 

        /// <summary>
        /// Keys are message ids and values are message texts; the synchronized wrapper serializes
        /// writes from different threads.
        /// </summary>
        private Hashtable msgHashTable = Hashtable.Synchronized(new Hashtable());

        public void Execute(ExecuteHandler handler)
        {
            // Returns at once. The handler runs on a thread-pool thread, and AsyncCall is invoked
            // when it completes.
            handler.BeginInvoke(this, new AsyncCallback(AsyncCall),null);   
        }

        public IHashObject ReturnObj
        {
            get { return returnObj; }
            set { returnObj = value; }
        }
        public bool Finished
        {
            get { return isFinish; }
            set { isFinish = value; }
        }

        public bool IsStop
        {
            get { return isStop; }
            set { isStop = value; }
        }
     
        public void AsyncCall(IAsyncResult ar)
        {           
            System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
            ExecuteHandler caller = (ExecuteHandler)result.AsyncDelegate;
            // EndInvoke rethrows any exception raised by the handler; it is recorded as a progress
            // message and Finished is still set to true.
            try
            {
                caller.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                AppendProgressMsg(ex.Message);
            }
            finally
            {
                isFinish = true;
            }
        }

        public void Stop()
        {
            lock (this)
            {
                isStop = true;
            }
        }

        public string[] ProgressMsgs
        {
            get
            {
                List<string> msgs = new List<string>();
                // Keys are copied and sorted, so messages come out in id order. The numeric prefix
                // is the position in the list, counted from 1, not the id; ids 3 and 7 appear as
                // "1, ..." and "2, ...".
                ArrayList al = new ArrayList(msgHashTable.Keys);
                al.Sort();
                for (int i = 0; i < al.Count; i++)
                {
                    msgs.Add((i + 1).ToString() + ", " + msgHashTable[al[i]].ToString());
                }
                return msgs.ToArray();
            }
              
           
        }
        
        private int GetMsgId()
        {
            lock (this)
            {
                msgId++;
                return msgId;
            }
        }

        public int AppendProgressMsg(string msg)
        {
            int msgid = GetMsgId();
            // Hashtable.Add throws on a duplicate key, but GetMsgId always hands out a fresh id.
            msgHashTable.Add(msgid, msg);
            return msgid;
        }

        public int AppendProgressMsg(string msgTemplate, params object[] args)
        {
            return this.AppendProgressMsg(string.Format(msgTemplate, args));                
        }

        public void ModifyProgressMsg(int msgid, string msg)
        {
            // The indexer replaces an existing text, or adds the entry if the id is not present.
            msgHashTable[msgid] = msg;
        }
        public void ModifyProgressMsg(int msgid, string msgTemplate, params object[] args)
        {
            this.ModifyProgressMsg(msgid, string.Format(msgTemplate, args));
        }
    }

}
