// Small working replacement for MSMQ (System.Messaging), a Windows server that Mono can't serve.
// A queue path is "machine\name", such as ".\private$\orders"; its queue is a folder under the
// temp folder, one set per machine (".", "localhost" and this machine's name are the same one),
// which keeps the queue's transactional flag, label, permissions and messages (text bodies).
using System.IO;
using System.Linq;

namespace System.Messaging
{
    public class MessageQueue
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "msmq");

        readonly string folder;

        public MessageQueue(string path)
        {
            string[] parts = path.Split(new char[] { '\\' }, 2);
            string machine = parts[0] == "." || string.Equals(parts[0], "localhost", StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : parts[0];
            this.folder = Path.Combine(Root, machine.ToLowerInvariant(), parts[1].ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
            this.QueueName = parts[1].ToLowerInvariant();
        }

        public string QueueName { get; private set; }

        public bool Transactional
        {
            get { return File.Exists(Path.Combine(this.folder, "transactional")); }
        }

        public string Label
        {
            get { return File.ReadAllText(Path.Combine(this.folder, "label")); }
            set { File.WriteAllText(Path.Combine(this.folder, "label"), value); }
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(new MessageQueue(path).folder);
        }

        public static MessageQueue Create(string path, bool transactional)
        {
            var queue = new MessageQueue(path);
            Directory.CreateDirectory(queue.folder);
            queue.Label = "";
            if (transactional)
                File.WriteAllText(Path.Combine(queue.folder, "transactional"), "");
            return queue;
        }

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName)
        {
            var queues = new MessageQueue(machineName + "\\private$").folder;
            return Directory.Exists(queues) ? Directory.GetDirectories(queues).Select(q => new MessageQueue(machineName + "\\private$\\" + Path.GetFileName(q))).ToArray() : new MessageQueue[0];
        }

        /// <summary>
        /// Each account is kept as a line "account rights" in the queue's permissions file.
        /// </summary>
        public void SetPermissions(string user, MessageQueueAccessRights rights)
        {
            File.AppendAllText(Path.Combine(this.folder, "permissions"), user + " " + rights + Environment.NewLine);
        }

        public void Send(object obj)
        {
            File.WriteAllText(Path.Combine(this.folder, DateTime.UtcNow.Ticks.ToString("D19") + Guid.NewGuid().ToString("N") + ".msg"), obj.ToString());
        }

        public Message[] GetAllMessages()
        {
            return Directory.GetFiles(this.folder, "*.msg").OrderBy(f => f).Select(f => new Message { Body = File.ReadAllText(f) }).ToArray();
        }
    }

    public class Message
    {
        public object Body { get; set; }
    }

    [Flags]
    public enum MessageQueueAccessRights
    {
        FullControl = 983103
    }
}
