using System;
using System.Text;

namespace Game7Util
{
    /// <summary>
    /// A cycle over the newest maxSize items. Count is the number of items ever added, and
    /// this[i] is the i-th item added while it is among the newest maxSize, then null (default)
    /// once it has dropped out. NetContext adds every numbered message, so index serial - 1 holds
    /// that serial for as long as it is kept.
    /// </summary>
    public class CycleList<T>
    {
        private T[] m_items = new T[0];
        private int m_count;
        private int m_maxSize;

        public void Init(int maxSize)
        {
            m_maxSize = maxSize;
            m_items = new T[maxSize];
        }

        public int Count
        {
            get { return m_count; }
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= m_count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return index < m_count - m_maxSize ? default(T) : m_items[index % m_maxSize];
            }
        }

        public void Add(T item)
        {
            m_items[m_count % m_maxSize] = item;
            m_count++;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[CycleList Count = " + Count + " MaxSize = " + m_maxSize);
            for (int i = Math.Max(0, m_count - m_maxSize); i < m_count; i++)
            {
                sb.Append(" " + this[i]);
            }
            sb.Append("]");
            return sb.ToString();
        }
    }
}
