using System.Collections.Generic;
using System.Text;

namespace Game7Util
{
    /// <summary>
    /// Keeps the newest maxSize items: adding past that drops the oldest. Index 0 is the oldest
    /// item kept.
    /// </summary>
    public class CycleList<T>
    {
        private List<T> m_items = new List<T>();
        private int m_maxSize;

        public void Init(int maxSize)
        {
            m_maxSize = maxSize;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public T this[int index]
        {
            get { return m_items[index]; }
        }

        public void Add(T item)
        {
            m_items.Add(item);
            if (m_items.Count > m_maxSize)
            {
                m_items.RemoveAt(0);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[CycleList Count = " + Count + " MaxSize = " + m_maxSize);
            foreach (T item in m_items)
            {
                sb.Append(" " + item);
            }
            sb.Append("]");
            return sb.ToString();
        }
    }
}
