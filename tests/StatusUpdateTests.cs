using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dordalio.Cardiolog.Workflow;
using Microsoft.Xrm.Sdk;
using Stubs;
using Xunit;

public class StatusUpdateTests
{
    // Runs the step as the host does, against an HttpListener on 127.0.0.1 that answers with
    // the given status; returns the queries it received and what the step threw.
    private static (List<NameValueCollection> Queries, Exception Error, Guid Id) Run(bool withSetting, int status)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        List<NameValueCollection> queries = new List<NameValueCollection>();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext request = listener.GetContext();
                lock (queries) queries.Add(request.Request.QueryString);
                request.Response.StatusCode = status;
                request.Response.Close();
            }
        });

        InMemoryOrganizationService service = new InMemoryOrganizationService();
        if (withSetting)
        {
            Entity setting = new Entity("int_cardiologconfiguration");
            setting["int_name"] = "Cardiolog.API.URL";
            setting["int_value"] = $"http://127.0.0.1:{port}/?apiKey=test";
            service.Create(setting);
        }
        Entity record = new Entity("account");
        record["int_cardiologid"] = "CL-1";
        record["statecode"] = new OptionSetValue(0);
        record.FormattedValues["statecode"] = "Active";
        record["statuscode"] = new OptionSetValue(1);
        record.FormattedValues["statuscode"] = "Open";
        Guid id = service.Create(record);

        WorkflowInvoker invoker = new WorkflowInvoker(new StatusUpdate());
        invoker.Extensions.Add(new ConsoleTracingService());
        invoker.Extensions.Add(new WorkflowContext { PrimaryEntityName = "account", PrimaryEntityId = id });
        invoker.Extensions.Add(service);
        Exception error = Record.Exception(() => invoker.Invoke());
        listener.Stop();
        return (queries, error, id);
    }

    [Fact]
    public void SendsOneReportWithTheRecordsIdAndLabels()
    {
        var run = Run(true, 200);

        Assert.Null(run.Error);
        NameValueCollection query = Assert.Single(run.Queries);
        Assert.Equal("test", query["apiKey"]);
        Assert.Equal("CL-1", query["userName"]);
        Assert.Equal(run.Id.ToString(), query["sessionId"]);
        Assert.Equal("0", query["eventType"]);
        Assert.Equal("CRM | account | Active | Open", query["url"]);
    }

    [Fact]
    public void FailsWithItsMessageWhenTheSettingIsMissing()
    {
        var run = Run(false, 200);

        Assert.Equal("Configuration setting Cardiolog.API.URL is missing.", run.Error?.Message);
        Assert.Empty(run.Queries);
    }

    [Fact]
    public void FailsWhenTheServiceAnswersAnError()
    {
        var run = Run(true, 500);

        Assert.IsType<WebException>(run.Error);
        Assert.Single(run.Queries);
    }
}
