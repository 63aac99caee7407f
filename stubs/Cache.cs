// Stand-in for the stream cache of the stored process server's client library (namespace SASCache):
// a writer and the reader at its other end share a buffer in memory; the reader waits for what is not written yet.
using System.Text;
using System.Threading;

namespace SASCache
{
    public class CacheReader
    {
        internal StringBuilder m_Buffer = new StringBuilder();
        internal bool m_bClosed = false;

        // The part of the stream written since the last call; null once the writer has closed it and all was read.
        public string Read()
        {
            lock (this)
            {
                while (m_Buffer.Length == 0 && !m_bClosed)
                    Monitor.Wait(this);
                if (m_Buffer.Length == 0)
                    return null;
                string strData = m_Buffer.ToString();
                m_Buffer.Length = 0;
                return strData;
            }
        }
    }

    public class CacheWriter
    {
        internal CacheReader m_Reader = new CacheReader();

        public void Write(string strData)
        {
            lock (m_Reader)
            {
                m_Reader.m_Buffer.Append(strData);
                Monitor.PulseAll(m_Reader);
            }
        }

        public void Close()
        {
            lock (m_Reader)
            {
                m_Reader.m_bClosed = true;
                Monitor.PulseAll(m_Reader);
            }
        }
    }
}
