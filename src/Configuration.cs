/*
 * Looks up a named setting in the int_cardiologconfiguration table through the organization
 * service and returns its int_value as text, or null when no record has that name.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Dordalio.Cardiolog.Workflow
{
    internal class Configuration
    {
        private IOrganizationService service { get; set; }

        public Configuration(IOrganizationService OrgService)
        {
            service = OrgService;
        }

        /// <summary>
        /// When several records share the key, only the first returned is used; a matching record
        /// with no int_value throws on the attribute lookup.
        /// </summary>
        public string GetValue(string Key)
        {
            // Get configuration settings
            try
            {
                QueryByAttribute qba = new QueryByAttribute(EntityName.CardiologConfiguration);
                qba.ColumnSet = new ColumnSet("int_value");
                qba.Attributes.AddRange("int_name");
                qba.Values.AddRange(Key);

                EntityCollection ec = service.RetrieveMultiple(qba);
                if (ec.Entities.Count > 0)
                {
                    return ec.Entities[0].Attributes["int_value"].ToString();
                }
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
