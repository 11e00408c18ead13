/*
 * Workflow step that reports the triggering record's current state and status to an external
 * Cardiolog HTTP endpoint. It reads the endpoint base from the configuration table, loads the
 * record's int_cardiologid, statecode and statuscode, and sends them as a GET query. Failures are
 * traced and rethrown, so the workflow step fails rather than continuing.
 */
using System;
using System.Activities;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.Net;
using System.IO;

namespace Dordalio.Cardiolog.Workflow
{
    public sealed class StatusUpdate : CodeActivity
    {
        /// <summary>
        /// Sent as eventType in every request built here.
        /// </summary>
        private const string EVENT_ID = "0";

        protected override void Execute(CodeActivityContext executionContext)
        {
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            if (tracingService == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve tracing service.");
            }

            tracingService.Trace(
                "Entered StatusUpdate.Execute(), Activity Instance Id: {0}, Workflow Instance Id: {1}",
                executionContext.ActivityInstanceId,
                executionContext.WorkflowInstanceId);

            // Retrieve the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve workflow context.");
            }

            tracingService.Trace(
                "StatusUpdate.Execute(), Correlation Id: {0}, Initiating User: {1}",
                context.CorrelationId,
                context.InitiatingUserId);

            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Calls run as context.UserId, so the configuration read and record retrieval depend
            // on that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            try
            {
                Configuration c = new Configuration(service);

                tracingService.Trace("Getting Cardiolog URL from config.");
                string configURL = c.GetValue("Cardiolog.API.URL");

                // Stops before any retrieval or request when the setting is missing or empty.
                if (String.IsNullOrEmpty(configURL))
                    throw new Exception("Configuration setting Cardiolog.API.URL is missing.");

                Guid id = context.PrimaryEntityId;
                String primaryEntity = context.PrimaryEntityName;
                ColumnSet EntityColumns = new ColumnSet("int_cardiologid", "statecode", "statuscode");

                // Retrieve the primary entity that caused this workflow to run.
                tracingService.Trace("Retrieving primary entity, ID={0}.", id);
                // Uses the triggering record's own entity name, so the step works for any entity
                // that has these three columns.
                Entity primaryEntityResult = service.Retrieve(primaryEntity, id, EntityColumns);

                // Throws if int_cardiologid is empty, because a retrieved record omits null
                // columns; state and status are sent as display labels rather than option numbers.
                string cardLogID = primaryEntityResult["int_cardiologid"].ToString();
                string statecode = primaryEntityResult.FormattedValues["statecode"];
                string statuscode = primaryEntityResult.FormattedValues["statuscode"];

                try
                {
                    // Parameters are appended with '&', so the configured base must already carry
                    // the path and an open query string; a base ending in '?key=1' becomes
                    // '?key=1&userName=…'.
                    string url = string.Format(
                        "{0}&userName={1}&sessionId={2}&eventType={3}&url=CRM | {4} | {5} | {6}",
                        configURL,
                        Uri.EscapeDataString(cardLogID),
                        id,
                        EVENT_ID,
                        primaryEntity,
                        Uri.EscapeDataString(statecode),
                        Uri.EscapeDataString(statuscode));

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // Only a successful response is needed and its body is never read; a
                    // non-success status makes GetResponse throw, which the catch below traces.
                    using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                    {
                    }
                }
                catch (Exception ex)
                {
                    tracingService.Trace("Error sending web request: {0}", ex.ToString());
                    // The rethrow reaches the outer catch, so the error is traced again there.
                    throw;
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                tracingService.Trace("Exception: {0}", e.ToString());
                throw;
            }
            catch (Exception ex)
            {
                tracingService.Trace("Error: {0}", ex.ToString());
                throw;
            }
            tracingService.Trace(
                "Exiting StatusUpdate.Execute(), Correlation Id: {0}",
                context.CorrelationId);
        }
    }
}
