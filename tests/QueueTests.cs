/*
 * Exercises the CreateQueue and SendQueueMessage workflow activities against private message
 * queues, each test using freshly named queues so runs don't collide. NewQueue and InTransaction
 * set up queues and ambient transactions. The tests then check the created queues through
 * System.Messaging and a permissions file, and the sent messages through the NetMsmqBinding the
 * send activity builds. A transactional queue needs a TransactionScope around the send, while a
 * plain one is sent without it. Validation failures surface as InvalidWorkflowException, and
 * runtime refusals as plain Exception.
 */
using System;
using System.Activities;
using System.IO;
using System.Messaging;
using System.ServiceModel;
using System.Transactions;
using System.Xml.Linq;
using WelvaLix.Activities.DynamicSend;
using Xunit;

public class QueueTests
{
    static string NewQueue(bool transactional)
    {
        // A Guid in "N" format has no dashes, so the name is 33 letters and digits and is unique
        // per call; the returned name leaves out the private$ prefix.
        string name = "q" + Guid.NewGuid().ToString("N");
        WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\" + name, IsTransactional = transactional });
        return name;
    }

    static string[] Permissions(string name)
    {
        // The machine name is lowercased in the path, so the file is found whatever case the
        // machine name has.
        return File.ReadAllLines(Path.Combine(Path.GetTempPath(), "msmq", Environment.MachineName.ToLowerInvariant(), "private$", name, "permissions"));
    }

    static void InTransaction(Action action)
    {
        // Without Complete the scope rolls back on dispose, so anything the action did in the
        // ambient transaction would be undone.
        using (var scope = new TransactionScope())
        {
            action();
            scope.Complete();
        }
    }

    [Fact]
    public void CreateQueueCreatesTransactionalAndPlainQueues()
    {
        string plain = "q" + Guid.NewGuid().ToString("N"), flagged = "q" + Guid.NewGuid().ToString("N"), ambient = "q" + Guid.NewGuid().ToString("N");
        WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\" + plain });
        // "alice; bob," is split on both separators, with spaces trimmed and the trailing empty
        // entry dropped, so it yields two permission lines.
        WorkflowInvoker.Invoke(new CreateQueue { MachineName = "localhost", QueueName = @"private$\" + flagged, IsTransactional = true, Label = "Orders", SetFullPermissionsFor = "alice; bob," });
        // IsTransactional is left unset here, yet the queue is expected to be transactional
        // because it is created inside an ambient transaction.
        InTransaction(() => WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\" + ambient }));

        Assert.False(new MessageQueue(@".\private$\" + plain).Transactional);
        Assert.Equal("", new MessageQueue(@".\private$\" + plain).Label);
        // With no SetFullPermissionsFor, the queue gets full control for Everyone and ANONYMOUS
        // LOGON.
        Assert.Equal(new[] { "Everyone FullControl", "ANONYMOUS LOGON FullControl" }, Permissions(plain));
        Assert.True(new MessageQueue(@".\private$\" + flagged).Transactional);
        Assert.Equal("Orders", new MessageQueue(@".\private$\" + flagged).Label);
        Assert.Equal(new[] { "alice FullControl", "bob FullControl" }, Permissions(flagged));
        Assert.True(new MessageQueue(@".\private$\" + ambient).Transactional);
    }

    [Fact]
    public void CreateQueueRefusesAnExistingQueueOfTheOtherKind()
    {
        string plain = NewQueue(false), transactional = NewQueue(true);

        var e = Assert.Throws<Exception>(() => WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\" + plain, IsTransactional = true }));
        // With MachineName unset, the message shows an empty machine name, not "localhost" or ".".
        Assert.Equal(string.Format(@"The queue 'private$\{0}' on the machine '' must be transactional", plain), e.Message);
        e = Assert.Throws<Exception>(() => WorkflowInvoker.Invoke(new CreateQueue { QueueName = @"private$\" + transactional }));
        Assert.Equal(string.Format(@"The queue 'private$\{0}' on the machine '' must be not transactional", transactional), e.Message);
        e = Assert.Throws<Exception>(() => WorkflowInvoker.Invoke(new CreateQueue { MachineName = "local", QueueName = @"private$\" + plain, IsTransactional = true }));
        Assert.Equal(string.Format(@"The queue 'private$\{0}' on the machine 'local' must be transactional", plain), e.Message);
    }

    static SendQueueMessage NewSend(string queue)
    {
        // The factory's product is cast, so Create is expected to return a SendQueueMessage with
        // its Send body already in place.
        var send = (SendQueueMessage)new SendQueueMessageFactory().Create(null);
        send.QueueName = queue;
        send.TimeToLive = TimeSpan.FromMinutes(5);
        return send;
    }

    [Fact]
    public void SendQueueMessageDeliversTheMessageWithItsHeaders()
    {
        string transactional = NewQueue(true), plain = NewQueue(false);
        var send = NewSend(transactional);
        // The headers string becomes SOAP header elements in the sent envelope, which the Tenant
        // check below reads back.
        send.Headers = new InArgument<object>(context => "<headers><Tenant xmlns='urn:h'>acme</Tenant></headers>");
        InTransaction(() => WorkflowInvoker.Invoke(send));

        var binding = (NetMsmqBinding)send.Body.Endpoint.Binding;
        // The private$ part of the queue path becomes the segment "private" in the net.msmq
        // address.
        Assert.Equal(new Uri("net.msmq://localhost/private/" + transactional), send.Body.Endpoint.AddressUri);
        Assert.True(binding.ExactlyOnce && binding.Durable);
        Assert.Equal(TimeSpan.FromMinutes(5), binding.TimeToLive);
        var message = Assert.Single(new MessageQueue(@".\private$\" + transactional).GetAllMessages());
        XElement envelope = XElement.Parse((string)message.Body);
        Assert.Equal("acme", (string)envelope.Element(envelope.Name.Namespace + "Header").Element("{urn:h}Tenant"));

        send = NewSend(plain);
        WorkflowInvoker.Invoke(send);
        binding = (NetMsmqBinding)send.Body.Endpoint.Binding;
        // This send runs outside any transaction, which the plain queue allows, and its binding
        // has neither ExactlyOnce nor Durable set.
        Assert.False(binding.ExactlyOnce || binding.Durable);
        Assert.Single(new MessageQueue(@".\private$\" + plain).GetAllMessages());
    }

    [Fact]
    public void SendQueueMessageSendsDeadLettersToTheCustomQueueInATransaction()
    {
        var send = NewSend(NewQueue(true));
        send.DLQ = DeadLetterQueue.Custom;
        send.DeadQueueName = "dead";
        InTransaction(() => WorkflowInvoker.Invoke(send));
        var binding = (NetMsmqBinding)send.Body.Endpoint.Binding;
        Assert.Equal(DeadLetterQueue.Custom, binding.DeadLetterQueue);
        Assert.Equal(new Uri("net.msmq://localhost/private/dead"), binding.CustomDeadLetterQueue);

        // The same send to the transactional queue, now without a TransactionScope, fails at run
        // time rather than at validation.
        Assert.Equal("Missing Transactional scope for this queue messaging", Assert.Throws<Exception>(() => WorkflowInvoker.Invoke(send)).Message);
    }

    [Fact]
    public void SendQueueMessageRefusesIncompleteWorkflows()
    {
        Assert.Contains("'QueueName'", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new SendQueueMessageFactory().Create(null))).Message);
        // A SendQueueMessage built directly, not through the factory, has no Send body, which
        // validation reports.
        Assert.Contains("Missing a Send Activity in the scope", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new SendQueueMessage { QueueName = "q" })).Message);

        var send = NewSend("q");
        send.DLQ = DeadLetterQueue.Custom;
        // Custom needs a DeadQueueName, and System needs it to be empty; both are validation
        // errors.
        Assert.Contains("The name of DeadLetterQueue must be defined", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(send)).Message);
        send.DLQ = DeadLetterQueue.System;
        send.DeadQueueName = "dead";
        Assert.Contains("The name of DeadLetterQueue must be empty", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(send)).Message);
    }
}
