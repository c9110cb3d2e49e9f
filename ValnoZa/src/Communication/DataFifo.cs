/*
 * Holds a byte stream in a fixed-size array. Appends go after the last stored byte, reads copy out
 * everything stored, and removal drops bytes from the front by shifting the rest down.
 */
using System;
using System.Net.Sockets;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    public class DataFifo
    {
        private byte[] m_buffer;
        private int m_writePos;

        public DataFifo(int maxSize)
        {
            m_buffer = new byte[maxSize];
            m_writePos = 0;
        }

        public void Purge()
        {
            m_writePos = 0;
        }

        public void AppendData(byte[] newData)
        {
            AppendData(newData, 0, newData.Length);
        }

        public void AppendData(byte[] newData, int offset, int count)
        {
            if (count > GetFreeSpace())
            {
                // An append that does not fit is refused whole, so callers check GetFreeSpace
                // first.
                throw new ArgumentOutOfRangeException("count");
            }
            Buffer.BlockCopy(newData, offset, m_buffer, m_writePos, count);
            m_writePos += count;
        }

        public int GetFreeSpace()
        {
            return m_buffer.Length - m_writePos;
        }

        public byte[] GetData()
        {
            byte[] data = new byte[m_writePos];
            Buffer.BlockCopy(m_buffer, 0, data, 0, m_writePos);
            return data;
        }

        /// <summary>
        /// Example: with 20 bytes stored, removing 14 moves the last 6 to the front and leaves 6;
        /// asking to remove more than is stored changes nothing.
        /// </summary>
        public void RemoveData(int numBytes)
        {
            if (numBytes <= m_writePos)
            {
                int remainingBytes = m_writePos - numBytes;
                if (remainingBytes > 0)
                {
                    Buffer.BlockCopy(m_buffer, numBytes, m_buffer, 0, remainingBytes);
                }
                
                m_writePos = remainingBytes;
            }
        }

    }
}
