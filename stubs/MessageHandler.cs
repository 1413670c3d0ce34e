// Stand-in for the message handler library (torneTec.Common.MessageHandler): a message with its
// text, and a handler that takes submitted messages and writes them to the trace listeners.
using System.Diagnostics;

namespace torneTec.Common.MessageHandler
{
    /// <summary>
    /// A message: a text meant for the user.
    /// </summary>
    public class Message
    {
        public Message(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Takes the messages that are submitted and hands them to the trace listeners.
    /// </summary>
    public static class MessageHandler
    {
        public static void Submit(Message message)
        {
            Trace.WriteLine(message.Text, message.GetType().Name);
        }
    }
}
