namespace GenLib.Utils
{
    using System;

    /// <summary>
    /// Data placeholder, of which size is fixed. When more data appended than capacity, the earliest data will be overwrote.
    /// </summary>
    /// <typeparam name="T">Type of the data</typeparam>
    public class FixedSizeBuffer<T>
    {
        private int m_size;
        private T[] m_data;
        private int m_length;

        /// <summary>
        /// Locker
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Capacity is fixed for the buffer's lifetime.
        /// </summary>
        public FixedSizeBuffer(int size)
        {
            if (size <= 0)
            {
                throw new ArgumentException("size");
            }
            m_size = size;
            m_data = new T[m_size];
        }

        public int Size
        {
            get
            {
                return m_size;
            }
        }

        /// <summary>
        /// Append array.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="count"></param>
        public int Append(T[] data, int count)
        {
            // Nothing to append returns 0 without taking the lock.
            if (data == null || data.Length == 0 || count <= 0)
            {
                return 0;
            }
            if (count > data.Length)
            {
                count = data.Length;
            }

            int srcIndex = 0;
            int dstIndex = 0;
            int overwrittenLength = 0; // length overwrote

            lock (m_lock)
            {
                // With size 4 and count 6, srcIndex is 2. Only the last 4 elements are kept, and
                // all old content counts as overwritten.
                if (count >= m_size) // overwrite all data
                {
                    srcIndex = count - m_size; // skip head of data array
                    count = m_size; // only append tail of data array
                    dstIndex = 0;
                    overwrittenLength = m_length;
                    m_length = 0;
                }
                else if ((m_size - m_length) < count) // data would overflow
                {
                    // With size 8, length 6 and count 4, there is room for 2. The 2 oldest are
                    // dropped and 2 is returned.
                    overwrittenLength = count - (m_size - m_length);
                    // Remove takes the same lock again. Monitor locks are re-entrant, so this does
                    // not block.
                    Remove(overwrittenLength);
                    dstIndex = m_length;
                }
                else // simplist case, just append.
                {
                    dstIndex = m_length;
                }
                Array.Copy(data, srcIndex, m_data, dstIndex, count);
                m_length += count;

                // Returns how many previously held elements were discarded.
                return overwrittenLength;
            }
        }

        /// <summary>
        /// Clear buffer
        /// </summary>
        public void Clear()
        {
            lock (m_lock)
            {
                // Only the length is reset. Old elements stay in the array.
                m_length = 0;
            }
        }

        /// <summary>
        /// Remove data containted in buffer.
        /// </summary>
        /// <param name="count">Count to remove, starting from the first element</param>
        public void Remove(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            lock (m_lock)
            {
                if (count >= m_size || count >= m_length) // clear all data
                {
                    Clear();
                    return;
                }

                m_length -= count;
                // The remaining data is shifted to the front, so valid elements are always
                // Data[0..Length).
                Array.Copy(m_data, count, m_data, 0, m_length);
            }
        }

        /// <summary>
        /// Length of buffer. e.g. If you call Append() to insert 2 bytes, the Length of the buffer will be 2.
        /// </summary>
        public int Length
        {
            get
            {
                return m_length;
            }
        }

        /// <summary>
        /// Expose buffer data.
        /// </summary>
        public T[] Data
        {
            get
            {
                // Returns the internal array itself. Only the first Length elements are valid, and
                // reading it takes no lock.
                return m_data;
            }
        }
    }
}
