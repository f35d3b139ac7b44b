using System.Collections.Generic;

namespace LogUtil
{
    /// <summary>
    /// Queue shared by the thread that fills it and the thread that drains it; every call takes
    /// the same lock.
    /// </summary>
    public class LockQueue<T>
    {
        private Queue<T> m_queue = new Queue<T>();

        public int Count
        {
            get { lock (m_queue) { return m_queue.Count; } }
        }

        public void Enqueue(T item)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Takes everything queued, oldest first, and leaves the queue empty.
        /// </summary>
        public List<T> DequeueList()
        {
            lock (m_queue)
            {
                List<T> list = new List<T>(m_queue);
                m_queue.Clear();
                return list;
            }
        }
    }
}
