/*
 * Hands out one lock object per string key: it creates the object on the first request and returns
 * the same one afterwards. The unlocked read is repeated under SyncRoot, so two threads asking for
 * a new key receive one object, and Add is never called twice for the same key.
 */
using System.Collections;

namespace Narnia
{
    public class LocksContainer
    {
        Hashtable locks = Hashtable.Synchronized(new Hashtable());
        
        public object GetLock(string id)
        {
            object lock_o = this.locks[id];
            if (lock_o == null)
            {
                lock (this.locks.SyncRoot)
                {
                    lock_o = this.locks[id];
                    if (lock_o == null)
                    {
                        lock_o = new object();
                        this.locks.Add(id, lock_o);
                    }
                }
            }
            return lock_o;
        }

    }
}
