// Stand-in for the package deployer: the extension contract that it finds through MEF and calls,
// its log, and an in-memory organization that does the server's work in place of the server.
using System.Diagnostics;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Uii.Common.Entities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Uii.Common.Entities
{
    // A record that the host is about to import; no member of it is called.
    public class ApplicationRecord
    {
    }
}

namespace Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase
{
    public interface IImportExtensions
    {
        InMemoryOrganization CrmSvc { get; set; }
        PackageLogWriter PackageLog { get; set; }

        string GetImportPackageDataFolderName { get; }
        string GetImportPackageDescriptionText { get; }
        string GetLongNameOfImport { get; }
        string GetNameOfImport(bool plural);
        void InitializeCustomExtension();
        bool BeforeImportStage();
        ApplicationRecord BeforeApplicationRecordImport(ApplicationRecord app);
        void RunSolutionUpgradeMigrationStep(string solutionName, string oldVersion, string newVersion, Guid oldSolutionId, Guid newSolutionId);
        bool AfterPrimaryImport();
    }

    public abstract class ImportExtension : IImportExtensions
    {
        public InMemoryOrganization CrmSvc { get; set; }
        public PackageLogWriter PackageLog { get; set; }

        public abstract string GetImportPackageDataFolderName { get; }
        public abstract string GetImportPackageDescriptionText { get; }
        public abstract string GetLongNameOfImport { get; }
        public abstract string GetNameOfImport(bool plural);
        public abstract void InitializeCustomExtension();
        public abstract bool BeforeImportStage();
        public abstract ApplicationRecord BeforeApplicationRecordImport(ApplicationRecord app);
        public abstract bool AfterPrimaryImport();

        // The host's default upgrade step: it logs the upgrade.
        public virtual void RunSolutionUpgradeMigrationStep(string solutionName, string oldVersion, string newVersion, Guid oldSolutionId, Guid newSolutionId)
        {
            PackageLog.Log("Upgrading " + solutionName + " from " + oldVersion + " to " + newVersion, TraceEventType.Information);
        }
    }

    // The host's log: one line an entry, to the writer it is given.
    public class PackageLogWriter
    {
        private readonly TextWriter writer;

        public PackageLogWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Log(string message, TraceEventType eventType)
        {
            Log(message, eventType, null);
        }

        public void Log(string message, TraceEventType eventType, Exception ex)
        {
            writer.WriteLine(eventType + ": " + message + (ex == null ? "" : ": " + ex.Message));
        }
    }

    // An organization held in memory; its methods are virtual so that a test can make it fail.
    public class InMemoryOrganization
    {
        private readonly List<Entity> records = new List<Entity>();

        public virtual OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case CreateRequest create:
                    var record = Copy(create.Target, create.Target.Attributes.Keys);
                    record.Id = Guid.NewGuid();
                    records.Add(record);
                    return new OrganizationResponse();
                case WhoAmIRequest:
                    var organization = records.FirstOrDefault(r => r.LogicalName == "organization");
                    return new WhoAmIResponse { OrganizationId = organization?.Id ?? Guid.Empty };
                default:
                    throw new NotSupportedException(request.GetType().Name);
            }
        }

        public virtual Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            var record = records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id);
            return record == null ? null : Copy(record, columnSet.Columns);
        }

        public virtual EntityCollection RetrieveMultiple(QueryExpression query)
        {
            var result = new EntityCollection();
            // In, the only operator here: the attribute's value is one of the condition's values.
            foreach (var record in records.Where(r => r.LogicalName == query.EntityName
                && query.Criteria.Conditions.All(c => c.Values.Contains(r.GetAttributeValue<object>(c.AttributeName)))))
            {
                result.Entities.Add(Copy(record, query.ColumnSet.Columns));
            }
            return result;
        }

        private static Entity Copy(Entity record, IEnumerable<string> columns)
        {
            var copy = new Entity(record.LogicalName) { Id = record.Id };
            foreach (var column in columns.Where(record.Attributes.ContainsKey))
            {
                copy[column] = record[column];
            }
            return copy;
        }
    }
}
