/*
 * Runs Program.Main in-process against a local HttpListener, then checks the exit code, the
 * console output and the query strings the listener received. Each test calls Run, which picks a
 * free port, starts a background loop that records every request's query and answers with the
 * chosen status, sends Console output to a StringWriter, calls Main and then stops the listener.
 * The withSetting flag passes either a URL carrying apiKey=test or an empty string, which leaves
 * the configuration record out.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class StatusUpdateTests
{
    // Runs the example (the host's part) against an HttpListener on 127.0.0.1 that answers with
    // the given status.
    private static (int Code, string Output, List<NameValueCollection> Queries) Run(bool withSetting, int status)
    {
        // Binding to port 0 makes the system choose a free port, which is read and then released
        // so HttpListener can take it.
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
                // The lock is needed because this loop runs on a pool thread while the test thread
                // reads the list.
                lock (queries) queries.Add(request.Request.QueryString);
                request.Response.StatusCode = status;
                request.Response.Close();
            }
        });

        StringWriter output = new StringWriter();
        System.Console.SetOut(output);
        string url = withSetting ? $"http://127.0.0.1:{port}/?apiKey=test" : "";
        int code = Program.Main(new[] { url, "account", "CL-1", "Active", "Open" });
        listener.Stop();
        return (code, output.ToString(), queries);
    }

    [Fact]
    public void SendsOneReportWithTheRecordsIdAndLabels()
    {
        var run = Run(true, 200);

        Assert.Equal(0, run.Code);
        NameValueCollection query = Assert.Single(run.Queries);
        Assert.Equal("test", query["apiKey"]);
        Assert.Equal("CL-1", query["userName"]);
        // The trace has to contain the record's generated ID, so this checks that sessionId
        // carries that same ID.
        Assert.Contains($"Retrieving primary entity, ID={query["sessionId"]}.", run.Output);
        Assert.Equal("0", query["eventType"]);
        Assert.Equal("CRM | account | Active | Open", query["url"]);
    }

    [Fact]
    public void FailsWithItsMessageWhenTheSettingIsMissing()
    {
        var run = Run(false, 200);

        Assert.Equal(1, run.Code);
        Assert.EndsWith("Configuration setting Cardiolog.API.URL is missing.", run.Output.TrimEnd());
        Assert.Empty(run.Queries);
    }

    [Fact]
    public void FailsWhenTheServiceAnswersAnError()
    {
        var run = Run(true, 500);

        Assert.Equal(1, run.Code);
        Assert.Contains("(500)", run.Output);
        Assert.Single(run.Queries);
    }
}
