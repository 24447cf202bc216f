/*
 * Wraps a copy of the message list, so enumeration sees a fixed snapshot.
 */
namespace ArtemisAway
{
    public class MessageEnumerable : System.Collections.Generic.IEnumerable<Message>
    {
        private System.Collections.Generic.List<Message> messages;
        public MessageEnumerable(System.Collections.Generic.List<Message> messages)
        {
            // GetRange copies the current entries, so later Add or Clear calls on the log cannot
            // disturb a foreach already running.
            this.messages = messages.GetRange(0, messages.Count);
        }
        public System.Collections.Generic.IEnumerator<Message> GetEnumerator()
        {
            return messages.GetEnumerator();
        }
        System.Collections.IEnumerator GetEnumeratorImpl()
        {
            return GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumeratorImpl();
        }
    }

}
