// Does the CRM host's part: stores the setting and one record in the in-memory organization
// service, then runs StatusUpdate on that record as the workflow engine would.
using System;
using System.Activities;
using Dordalio.Cardiolog.Workflow;
using Microsoft.Xrm.Sdk;
using Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        InMemoryOrganizationService service = new InMemoryOrganizationService();
        // An empty first argument leaves out the configuration record, so a run can reach the case
        // where the Cardiolog.API.URL setting is missing.
        if (args[0] != "")
        {
            Entity setting = new Entity("int_cardiologconfiguration");
            setting["int_name"] = "Cardiolog.API.URL";
            setting["int_value"] = args[0];
            service.Create(setting);
        }
        // With the tests' arguments account, CL-1, Active and Open, the report carries userName
        // CL-1 and url "CRM | account | Active | Open".
        Entity record = new Entity(args[1]);
        record["int_cardiologid"] = args[2];
        record["statecode"] = new OptionSetValue(0);
        record.FormattedValues["statecode"] = args[3];
        record["statuscode"] = new OptionSetValue(1);
        record.FormattedValues["statuscode"] = args[4];

        WorkflowInvoker invoker = new WorkflowInvoker(new StatusUpdate());
        invoker.Extensions.Add(new ConsoleTracingService());
        // PrimaryEntityId is the ID that Create assigned, which is how the step finds this record
        // again.
        invoker.Extensions.Add(new WorkflowContext
        {
            PrimaryEntityName = args[1],
            PrimaryEntityId = service.Create(record),
            UserId = Guid.NewGuid(),
            InitiatingUserId = Guid.NewGuid(),
            CorrelationId = Guid.NewGuid()
        });
        invoker.Extensions.Add(service);
        // Any exception from the step, such as a missing setting or an error answer, is printed as
        // its message and gives exit code 1.
        try
        {
            invoker.Invoke();
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
