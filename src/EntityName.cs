/*
 * Holds logical entity names as constants so queries spell each table name in one place.
 */
namespace Dordalio.Cardiolog.Workflow
{
    static class EntityName
    {
        public const string Account = "account";
        public const string Contact = "contact";
        public const string Lead = "lead";
        public const string Opportunity = "opportunity";
        public const string CardiologConfiguration = "int_cardiologconfiguration";
    }
}
