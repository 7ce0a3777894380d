// Stand-in for System.Activities, the WF4 runtime, which Mono lacks: the members that the library
// and a workflow host use, with the real signatures. WorkflowInvoker validates the whole tree
// first, then runs it on the caller's thread; execution properties that an activity adds are seen
// by the children it schedules, and a child's exception goes to its FaultCallback, then out.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace System.Activities
{
    public abstract class Activity
    {
        internal const string RequiredMessage = "Value for a required activity argument '{0}' was not supplied.";

        string displayName;

        public string DisplayName
        {
            get { return this.displayName ?? this.GetType().Name; }
            set { this.displayName = value; }
        }

        internal void AddError(List<string> errors, string message)
        {
            errors.Add(string.Format("'{0}': {1}", this.DisplayName, message));
        }

        internal abstract void Validate(List<string> errors);

        internal abstract void Run(ExecutionProperties parentProperties);
    }

    public abstract class NativeActivity : Activity
    {
        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        internal override void Validate(List<string> errors)
        {
            var metadata = new NativeActivityMetadata(this, errors);
            this.CacheMetadata(metadata);
            foreach (Activity child in metadata.Children)
                child.Validate(errors);
        }

        internal override void Run(ExecutionProperties parentProperties)
        {
            var context = new NativeActivityContext(new ExecutionProperties(parentProperties));
            this.Execute(context);
            foreach (var scheduled in context.Scheduled)
            {
                try
                {
                    scheduled.Key.Run(context.Properties);
                }
                catch (Exception e)
                {
                    if (scheduled.Value != null)
                        scheduled.Value(new NativeActivityFaultContext(context.Properties), e, new ActivityInstance());
                    // The exception is always rethrown after the fault callback, which has no way
                    // to handle it in this stub. In System.Activities, a callback that calls
                    // HandleFault stops the exception from going further.
                    throw;
                }
            }
        }
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        // Public arguments left null are refused when required, else filled with empty arguments.
        internal override void Validate(List<string> errors)
        {
            foreach (PropertyInfo property in this.GetType().GetProperties().Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType) && p.GetValue(this) == null))
            {
                if (property.IsDefined(typeof(RequiredArgumentAttribute), true))
                    this.AddError(errors, string.Format(RequiredMessage, property.Name));
                else
                    property.SetValue(this, Activator.CreateInstance(property.PropertyType));
            }
        }

        internal override void Run(ExecutionProperties parentProperties)
        {
            this.Execute(new CodeActivityContext());
        }
    }

    public struct NativeActivityMetadata
    {
        readonly Activity activity;
        readonly List<string> errors;
        internal readonly List<Activity> Children;

        internal NativeActivityMetadata(Activity activity, List<string> errors)
        {
            this.activity = activity;
            this.errors = errors;
            this.Children = new List<Activity>();
        }

        public void AddValidationError(string validationErrorMessage)
        {
            this.activity.AddError(this.errors, validationErrorMessage);
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
            argument.Binding = binding;
        }

        public void SetArgumentsCollection(Collection<RuntimeArgument> arguments)
        {
            foreach (RuntimeArgument argument in arguments.Where(a => a.IsRequired && a.Binding == null))
                this.AddValidationError(string.Format(Activity.RequiredMessage, argument.Name));
        }

        public void AddChild(Activity child)
        {
            if (child != null)
                this.Children.Add(child);
        }
    }

    public class ActivityContext
    {
        internal ActivityContext()
        {
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext()
        {
        }
    }

    public class NativeActivityContext : ActivityContext
    {
        internal readonly List<KeyValuePair<Activity, FaultCallback>> Scheduled = new List<KeyValuePair<Activity, FaultCallback>>();

        internal NativeActivityContext(ExecutionProperties properties)
        {
            this.Properties = properties;
        }

        public ExecutionProperties Properties { get; private set; }

        public ActivityInstance ScheduleActivity(Activity activity, FaultCallback onFaulted)
        {
            this.Scheduled.Add(new KeyValuePair<Activity, FaultCallback>(activity, onFaulted));
            // In this stub the returned ActivityInstance stands for nothing, unlike
            // System.Activities, which returns the instance of the scheduled child.
            return new ActivityInstance();
        }
    }

    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal NativeActivityFaultContext(ExecutionProperties properties)
            : base(properties)
        {
        }
    }

    public sealed class ActivityInstance
    {
        internal ActivityInstance()
        {
        }
    }

    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);

    /// <summary>
    /// The properties an activity adds, then those of its parents that it doesn't hide.
    /// </summary>
    public sealed class ExecutionProperties : IEnumerable<KeyValuePair<string, object>>
    {
        readonly ExecutionProperties parent;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ExecutionProperties(ExecutionProperties parent)
        {
            this.parent = parent;
        }

        public void Add(string name, object property)
        {
            this.properties.Add(name, property);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            var inherited = this.parent ?? Enumerable.Empty<KeyValuePair<string, object>>();
            return this.properties.Concat(inherited.Where(p => !this.properties.ContainsKey(p.Key))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public abstract class Argument
    {
        internal Argument()
        {
        }
    }

    public abstract class InArgument : Argument
    {
        internal InArgument()
        {
        }
    }

    public sealed class InArgument<T> : InArgument
    {
        readonly Func<ActivityContext, T> value;

        public InArgument()
        {
        }

        public InArgument(T constValue)
        {
            this.value = context => constValue;
        }

        public InArgument(Expression<Func<ActivityContext, T>> expression)
        {
            this.value = expression.Compile();
        }

        public T Get(ActivityContext context)
        {
            return this.value == null ? default(T) : this.value(context);
        }

        public static implicit operator InArgument<T>(T constValue)
        {
            return new InArgument<T>(constValue);
        }
    }

    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    public sealed class RuntimeArgument
    {
        internal readonly string Name;
        internal readonly bool IsRequired;
        internal Argument Binding;

        /// <summary>
        /// This stub ignores the argument type and direction, unlike System.Activities, which keeps
        /// them on the RuntimeArgument.
        /// </summary>
        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired)
        {
            this.Name = name;
            this.IsRequired = isRequired;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public static class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            var errors = new List<string>();
            workflow.Validate(errors);
            if (errors.Count > 0)
                throw new InvalidWorkflowException("The following errors were encountered while processing the workflow tree:" + string.Concat(errors.Select(e => Environment.NewLine + e)));

            workflow.Run(null);
            // This stub always returns an empty dictionary, unlike System.Activities, which
            // returns the workflow's out arguments by name.
            return new Dictionary<string, object>();
        }
    }

    public class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message)
            : base(message)
        {
        }
    }
}
