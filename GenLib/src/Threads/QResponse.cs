namespace GenLib.Threads
{
    /// <summary>
    /// A server response taken from the queue.
    /// </summary>
    public class QResponse
    {
        public QResponse(int queueId, GenLib.Utils.XmlLib xmlData)
        {
            QueueId = queueId;
            XmlData = xmlData;
        }

        public int QueueId { get; private set; }

        public GenLib.Utils.XmlLib XmlData { get; private set; }
    }
}
