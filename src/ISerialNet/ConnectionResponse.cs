/*
 * A success flag and a message describing a connection outcome; outside code can only read them.
 */
namespace ISerialNet
{
    public class ConnectionResponse
    {
        public bool Result { get; protected set; }
        public string Message { get; protected set; } = "No Message";
        public ConnectionResponse(bool result, string message)
        {
            Result = result;
            Message = message;
        }
        /// <summary>
        /// reportDisconnection checks for this exact instance by reference, so a separately built
        /// (false, "") response does not count as empty.
        /// </summary>
        public static ConnectionResponse Empty { get; protected set; } = new ConnectionResponse(false, "");
        
    }
}
