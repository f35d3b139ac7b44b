using System;
using System.Net.Sockets;
using System.Collections.Generic;
namespace IOCP.Server
{
    /// <summary>
    /// Represents a collection of reusable AsyncUserToken objects.
    /// </summary>
    public class AsyncUserTokenPool
    {
        /// <summary>
        /// Stack of idle tokens; the most recently returned token is reused first.
        /// </summary>
        Stack<AsyncUserToken> m_pool;
        /// <summary>
        /// Initializes the object pool to the specified size.
        /// The "capacity" parameter is the maximum number of AsyncUserToken objects the pool can hold.
        /// </summary>
        public AsyncUserTokenPool(int capacity)
        {
            m_pool = new Stack<AsyncUserToken>(capacity);
        }

        /// <summary>
        /// Add a AsyncUserToken object to the pool.
        /// </summary>
        /// <param name="item">AsyncUserToken instance to add to the pool.</param>
        public void Push(AsyncUserToken item)
        {
            // Null is rejected before the lock so a bad push cannot enter the pool.
            if (item == null) { throw new ArgumentNullException("Items added to a SocketAsyncEventArgsPool cannot be null"); }
            lock (m_pool)
            {
                m_pool.Push(item);
            }
        }

        /// <summary>
        /// Removes a AsyncUserToken instance from the pool.
        /// </summary>

        /// <returns>A AsyncUserToken instance removed from the pool.</returns>
        public AsyncUserToken Pop()
        {
            AsyncUserToken asyncUserToken;
            lock (m_pool)
            {
                // Throws InvalidOperationException when empty; callers rely on the accept
                // semaphore to keep pops within capacity.
                asyncUserToken = m_pool.Pop();
            }
            return asyncUserToken;
        }

        // The number of AsyncUserToken instances in the pool.
        public Int32 Count
        {
            // Read without the lock, so the value may be stale under concurrent use.
            get { return m_pool.Count; }
        }

    }
}
