using System.Net;

namespace Eldelin
{
    public delegate void LogMessageReceivedDelegate(LogMessage msg, IPAddress sourceip);
}
