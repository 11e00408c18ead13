// Stand-in for .NET Framework's System.Activities, the workflow engine that runs this step
// inside the CRM server: no served package provides it for .NET 10 or Mono. Only the members
// that the step and its host use, with the framework's shapes.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context) => Execute(context);
    }

    public sealed class CodeActivityContext
    {
        private readonly List<object> extensions;

        internal CodeActivityContext(List<object> extensions)
        {
            this.extensions = extensions;
        }

        public string ActivityInstanceId { get; } = "1";

        public Guid WorkflowInstanceId { get; } = Guid.NewGuid();

        public T GetExtension<T>() where T : class => extensions.OfType<T>().FirstOrDefault();
    }

    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity workflow)
        {
            activity = workflow;
        }

        public List<object> Extensions { get; } = new List<object>();

        public IDictionary<string, object> Invoke()
        {
            activity.Run(new CodeActivityContext(Extensions));
            return new Dictionary<string, object>();
        }
    }
}
