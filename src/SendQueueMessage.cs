/*
 * Provides workflow activities that send messages to MSMQ queues and create or check queues.
 * SendQueueMessage wraps one Send child. CacheMetadata declares its runtime arguments and gives
 * the child a placeholder net.msmq endpoint. Execute then builds a NetMsmqBinding and the real
 * queue address from the evaluated arguments, writes them onto the child's endpoint and schedules
 * the child. The factory gives the toolbox a pre-configured Send body. CreateQueue creates a queue
 * with permissions, or checks that an existing queue's transactional setting matches the ambient
 * transaction or the IsTransactional flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Activities;
using System.Activities.Presentation;
using System.Activities.Presentation.Model;
using System.Activities.Presentation.Toolbox;
using System.Activities.Presentation.View;
using System.Activities.Presentation.Metadata;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Activities;
using System.Transactions;
using System.Messaging;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Activities.Presentation.PropertyEditing;

namespace WelvaLix.Activities.DynamicSend
{
    public enum MessageVersionOption
    {
        Default, None, Soap11, Soap11WSAddressing10, Soap11WSAddressingAugust2004,
        Soap12, Soap12WSAddressing10, Soap12WSAddressingAugust2004, Unknown
    }

    public delegate void SelectEventHandler(object sender, SelectEventArgs e);

    /// <summary>
    /// ContentProperty lets XAML put the child Send element straight inside this activity and
    /// assign it to Body.
    /// </summary>
    [ContentProperty("Body")]
    [DesignTimeVisible(false)]
    public sealed class SendQueueMessage : NativeActivity, IXamlLoadErrorService
    {
        InArgument<string> machineName;
        [DefaultValue(null)]
        [Category("Queue")]
        public InArgument<string> MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        InArgument<string> queueName;
        [RequiredArgument]
        [Category("Queue")]
        [DefaultValue(null)]
        public InArgument<string> QueueName
        {
            get { return queueName; }
            set { queueName = value; }
        }

        InArgument<string> deadLetterQueueName;
        [DefaultValue(null)]
        [Category("Queue")]
       public InArgument<string> DeadQueueName
        {
            get { return deadLetterQueueName; }
            set { deadLetterQueueName = value;}
        }

        /// <summary>
        /// Custom turns on the custom dead-letter path in both CacheMetadata and Execute; any other
        /// value is only copied to the binding's DeadLetterQueue.
        /// </summary>
        DeadLetterQueue dlq;
        public DeadLetterQueue DLQ
        {
            get { return dlq; }
            set { dlq = value; }
        }

        /// <summary>
        /// Copied unchanged to the binding's TimeToLive on every execution.
        /// </summary>
        TimeSpan ttl;
        [Category("Queue")]
        public TimeSpan TimeToLive
        {
            get { return ttl; }
            set { ttl = value; }
        }

        InArgument<object> headers;
        [DefaultValue(null)]
        [Category("Message")]
        public InArgument<object> Headers
        {
            get { return headers; }
            set { headers = value; }
        }
 
        /// <summary>
        /// Declares the child and the arguments by hand, so only arguments bound here can be
        /// evaluated in Execute.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            if(this.Body == null)
                metadata.AddValidationError("Missing a Send Activity in the scope");
            if (this.Body != null && this.Body.Endpoint == null)
            {
                // The placeholder endpoint exists only so the Send has one at metadata time;
                // Execute overwrites both its binding and address before scheduling.
                this.Body.Endpoint = new Endpoint() 
                {
                    Binding = new NetMsmqBinding(),
                    AddressUri = new Uri("net.msmq://localhost/Private/Fake")
                };
            }
            //create arguments
            Collection<RuntimeArgument> arguments = 
                new Collection<RuntimeArgument>();
            
            // QueueName is always declared and is required; the optional arguments below are
            // declared only when set.
            RuntimeArgument qname = new RuntimeArgument(
                "QueueName", 
                typeof(string), 
                ArgumentDirection.In,
                true);
            metadata.Bind(this.QueueName, qname);
            arguments.Add(qname);

            if (this.Headers != null)
            {
                RuntimeArgument messageHeaders = new RuntimeArgument(
                    "Headers", typeof(object), ArgumentDirection.In, true);
                metadata.Bind(this.Headers, messageHeaders);
                arguments.Add(messageHeaders);

            }

            if (this.MachineName != null)
            {
                RuntimeArgument mname = new RuntimeArgument(
                       "MachineName",
                       typeof(string),
                       ArgumentDirection.In,
                       true);
                metadata.Bind(this.MachineName, mname);
                arguments.Add(mname);
            }

            // When DLQ is Custom, DeadQueueName is required; otherwise it must stay null. The
            // first else belongs to the null check, the second to the Custom check.
            if (DLQ == DeadLetterQueue.Custom)
                if (this.DeadQueueName == null)
                    metadata.AddValidationError("The name of DeadLetterQueue must be defined");
                else
                {
                    RuntimeArgument dlqname = new RuntimeArgument(
                                    "DeadQueueName",
                                    typeof(string),
                                    ArgumentDirection.In,
                                    true);
                    metadata.Bind(this.DeadQueueName, dlqname);
                    arguments.Add(dlqname);
                }
            else if (this.DeadQueueName != null)
                metadata.AddValidationError("The name of DeadLetterQueue must be empty");
            // Replaces automatic argument detection with the collection built above.
            metadata.SetArgumentsCollection(arguments);

            // Registering Body as a child is what allows Execute to schedule it.
            metadata.AddChild(this.Body);
            
        }

        protected override void Execute(NativeActivityContext context)
        {

            // The inspector is added as an execution property, which makes the evaluated headers
            // visible to Body while it runs.
            if (this.Headers != null)
            {
                context.Properties.Add("MessageInspector", new SendMessageInspector() { MessageHeaders = this.Headers.Get(context) });
            }

            // A null MachineName argument falls back to localhost.
            string mname = this.MachineName == null ? "localhost" : this.MachineName.Get(context);
            string qname = this.QueueName.Get(context);
            // A custom dead-letter queue needs an ambient transaction; the throw happens before
            // the endpoint is changed.
            if (DLQ == DeadLetterQueue.Custom && Transaction.Current == null)
                throw new Exception("Missing Transactional scope for this queue messaging");


            string url = String.Format("net.msmq://{0}/private/{1}", mname, qname);

            // The Custom branch always sets ExactlyOnce and Durable, and always puts the
            // dead-letter queue on localhost. The other branch sets both only when a transaction
            // is present.
            System.ServiceModel.Channels.Binding b = (DLQ == DeadLetterQueue.Custom) ? 
                new NetMsmqBinding(NetMsmqSecurityMode.None) {
                    ExactlyOnce = true,
                    Durable = true,
                    CustomDeadLetterQueue = new Uri(String.Format("net.msmq://{0}/private/{1}", "localhost", this.DeadQueueName.Get(context))),
                    TimeToLive = this.TimeToLive,
                    DeadLetterQueue = this.DLQ
                } : 
                 new NetMsmqBinding(NetMsmqSecurityMode.None)
                 {
                     ExactlyOnce = (Transaction.Current != null),
                     Durable = (Transaction.Current != null),
                     TimeToLive = this.TimeToLive,
                     DeadLetterQueue = this.DLQ
                 };

            // The endpoint object is changed in place, so it keeps the values from the most recent
            // execution.
            this.Body.Endpoint.Binding = b;
            this.Body.Endpoint.AddressUri = new Uri(url);
            // OnFaulted is registered as the fault callback for the scheduled Body.
            context.ScheduleActivity(this.Body, OnFaulted);
        }

        private void OnFaulted(
            NativeActivityFaultContext faultContext,
            Exception propagatedException, ActivityInstance propagatedFrom)
        {
        }

        public void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors)
        {
        }

        /// <summary>
        /// Hidden from the property grid; normally filled by SendQueueMessageFactory or by the XAML
        /// content.
        /// </summary>
        Send body;
        [Browsable(false)]

        public Send Body {
            get { return body; }
            set { body = value; }
        }
    }

    /// <summary>
    /// This factory class allows us to create an instance of the 
    /// SendQueueMessage activity with some properties already initialized.
    /// This factory will be the object called by the toolbox when it is
    /// time to create instances of the SendQueueMessage activity.
    /// </summary>
    public class SendQueueMessageFactory : IActivityTemplateFactory
    {
        /// <summary>
        /// Builds the activity with a Send body ready to use. Its endpoint has only a binding;
        /// CacheMetadata and Execute supply the address.
        /// </summary>
        public Activity Create(System.Windows.DependencyObject target)
        {
            SendQueueMessage sqm = new SendQueueMessage();
            sqm.DisplayName = "SendQueueMessage"; // our name will show up when we drag it onto the sequence object!
            sqm.Body = new Send()
            {
                Action = "*",
                OperationName = "ProcessMessage",
                ServiceContractName = "IGenericContract",
                Endpoint = new Endpoint()
                {
                    Binding = new NetMsmqBinding()
                }
            }; // initialize service contract and 
                    // action (net.msmq means we don't need any mess here)
            return sqm;
        }
    }

    /// <summary>
    /// Creates the queue if it does not exist; if it does, only checks that its transactional mode
    /// matches.
    /// </summary>
    public class CreateQueue : CodeActivity
    {
        InArgument<string> machineName;
        [DefaultValue(null)]
        public InArgument<string> MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        InArgument<string> qname;
        [RequiredArgument]
        [DefaultValue(null)]
        public InArgument<string> QueueName
        {
            get { return qname; }
            set { qname = value; }
        }

        InArgument<string> label;
        [DefaultValue(null)]
        public InArgument<string> Label
        {
            get { return label; }
            set { label = value; }
        }

        InArgument<string> permissions;
        [DefaultValue(null)]
        public InArgument<string> SetFullPermissionsFor
        {
            get { return permissions; }
            set { permissions = value; }
        }

        bool isTransactional;
        public bool IsTransactional
        {
            get { return isTransactional; }
            set { isTransactional = value; }
        }
        protected override void Execute(CodeActivityContext context)
        {
            string mname = MachineName.Get(context);
            string qname = QueueName.Get(context);
            // A queue is treated as transactional if an ambient transaction exists or the
            // IsTransactional flag is set.
            bool transactional = Transaction.Current != null || IsTransactional;
            // An empty, "localhost" or "local" machine name maps to ".", so MachineName "local"
            // with QueueName "orders" gives the path ".\orders".
            bool local = String.IsNullOrEmpty(mname) || mname == "localhost" || mname == "local";

            string path = String.Format("{0}\\{1}", 
                local ? "." : mname,
                qname);

            if (!MessageQueue.Exists(path))
            {
                MessageQueue q = MessageQueue.Create(path, transactional);
                // A null or empty Label becomes an empty queue label.
                q.Label = String.IsNullOrEmpty(this.Label.Get(context)) ? "" : this.Label.Get(context);
                // With no account list, full control goes to the two default accounts. Otherwise
                // the list is split on ';' or ','. For example, "a; b,,c" yields "a", " b", "" and
                // "c".
                string[] accounts = String.IsNullOrEmpty(this.SetFullPermissionsFor.Get(context)) ? 
                    new string[] { "Everyone", "ANONYMOUS LOGON" } :
                    this.SetFullPermissionsFor.Get(context).Split(new char[] { ';', ',' });
                
                foreach (string s in accounts)
                {
                    // Empty pieces from repeated separators are skipped, and the rest are trimmed
                    // before use, so " b" becomes "b".
                    if (String.IsNullOrEmpty(s))
                        continue;
                    q.SetPermissions(s.Trim(), MessageQueueAccessRights.FullControl);
                }
            }
            else
            {
                // For an existing queue, its settings are read from the machine's private queue
                // list; a local name is replaced by this computer's name.
                MessageQueue[] localQueues =
                    MessageQueue.GetPrivateQueuesByMachine(local ? System.Environment.MachineName : mname);
                // Names are lowercased on both sides, so the match ignores case.
                MessageQueue q = localQueues.FirstOrDefault(queue => queue.QueueName.ToLower() == qname.ToLower());
                // A mismatch in either direction throws, naming the queue and the machine as
                // given.
                if (transactional && !q.Transactional)
                    throw new Exception(String.Format("The queue '{0}' on the machine '{1}' must be transactional", qname, mname));
                if (!transactional && q.Transactional)
                    throw new Exception(String.Format("The queue '{0}' on the machine '{1}' must be not transactional", qname, mname));
            }
        }
   }
}
