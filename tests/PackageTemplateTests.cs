/*
 * Runs the package the way the host does: Join loads it through MEF, binds it to a
 * FailingOrganization and a StringWriter log, and optionally seeds an organization record with a
 * language code. Each test then drives one or more stages and checks the package's names, the log
 * text, or the settings records left in memory. xUnit builds a new instance of the class for each
 * test, so the organization and the log always start empty. A test makes requests fail through
 * Fails, and Settings clears that again before it reads anything back.
 */
using System.ComponentModel.Composition.Hosting;
using Microsoft.Uii.Common.Entities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using PVSPackage;
using Xunit;

public class PackageTemplateTests
{
    private readonly FailingOrganization organization = new FailingOrganization();
    private readonly StringWriter log = new StringWriter();

    // Joins the extension as the host does, through MEF over the package's assembly.
    private IImportExtensions Join(int? languageCode)
    {
        // A null code leaves the organization without an organization record, so the in-memory
        // WhoAmI answers Guid.Empty.
        if (languageCode != null)
        {
            organization.Execute(new CreateRequest { Target = new Entity("organization") { ["languagecode"] = languageCode.Value } });
        }
        // The catalog only scans PVSPackage.dll in the test output folder. GetExportedValue throws
        // unless exactly one IImportExtensions export is found there.
        var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "PVSPackage.dll"));
        var package = container.GetExportedValue<IImportExtensions>();
        package.CrmSvc = organization;
        package.PackageLog = new PackageLogWriter(log);
        return package;
    }

    private string[] Settings()
    {
        // Clears any failure a test set, so that reading back the settings always succeeds.
        organization.Fails = request => false;
        var query = new QueryExpression("msdynce_salessmbdefaultsettings") { ColumnSet = new ColumnSet("msdynce_name", "msdynce_settingvalue") };
        // This needs every settings record to hold both columns. Copy only keeps attributes that
        // exist, and the stub's indexer throws for a missing key.
        return organization.RetrieveMultiple(query).Entities.Select(e => e["msdynce_name"] + " = " + e["msdynce_settingvalue"]).ToArray();
    }

    [Fact]
    public void Host_finds_the_extension_with_its_names_and_data_folder()
    {
        var package = Join(1033);

        Assert.IsType<PackageTemplate>(package);
        Assert.EndsWith(", Business edition", package.GetNameOfImport(false));
        Assert.Equal("This package contains components of " + package.GetNameOfImport(false), package.GetImportPackageDescriptionText);
        Assert.Equal("msdynce_SalesBusiness", package.GetLongNameOfImport);
        // This passes only if the data folder with ImportConfig.xml is copied beside the test
        // assembly.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, package.GetImportPackageDataFolderName, "ImportConfig.xml")));
    }

    [Fact]
    public void Pre_import_stages_let_the_import_go_on()
    {
        var package = Join(1033);
        var record = new ApplicationRecord();

        package.InitializeCustomExtension();
        Assert.True(package.BeforeImportStage());
        Assert.Same(record, package.BeforeApplicationRecordImport(record));
        package.RunSolutionUpgradeMigrationStep("msdynce_SalesBusiness", "1.0", "1.1", Guid.NewGuid(), Guid.NewGuid());
        Assert.Contains("Upgrading msdynce_SalesBusiness from 1.0 to 1.1", log.ToString());
    }

    [Fact]
    public void After_primary_import_adds_the_missing_settings_and_keeps_the_existing()
    {
        // The expected template ids contain 1036 in their second group, where the 1033 tests
        // expect 1033.
        var package = Join(1036);
        var setting = new Entity("msdynce_salessmbdefaultsettings") { ["msdynce_name"] = "isQuoteAutoGenerateWordDocEnabled", ["msdynce_settingvalue"] = "false" };
        // The record is made before the stage runs, so it comes first in the readback, and its
        // value false shows that the stage leaves an existing setting as it is.
        organization.Execute(new CreateRequest { Target = setting });

        Assert.True(package.AfterPrimaryImport());
        Assert.Equal(new[]
        {
            "isQuoteAutoGenerateWordDocEnabled = false",
            "isInvoiceAutoGenerateWordDocEnabled = true",
            "DefaultDocumentTemplateForQuote = D1004E38-1036-461C-AA0E-7043F80C49CB",
            "DefaultDocumentTemplateForInvoice = 9F35F8D0-1036-4748-86E9-D0921F5F355A",
        }, Settings());
    }

    [Fact]
    public void Without_an_organization_nothing_is_made()
    {
        var package = Join(null);

        Assert.True(package.AfterPrimaryImport());
        // The "Error: " prefix comes from PackageLogWriter, which writes the event type, a colon,
        // then the message.
        Assert.Contains("Error: OrganizationId is null", log.ToString());
        Assert.Empty(Settings());
    }

    [Fact]
    public void When_the_settings_cannot_be_read_nothing_is_made()
    {
        var package = Join(1033);
        // Fails takes an object, so this also matches the query passed to RetrieveMultiple, not
        // only Execute requests.
        organization.Fails = request => request is QueryExpression;

        // The stage still returns true here; the failure shows only in the log.
        Assert.True(package.AfterPrimaryImport());
        Assert.Contains("Error: unable to retrieve default settings records: server down", log.ToString());
        Assert.Empty(Settings());
    }

    [Fact]
    public void A_failed_create_is_logged_and_the_others_are_still_made()
    {
        var package = Join(1033);
        // The check only reads the name on CreateRequests, so other requests pass through. Every
        // create made while this is set must carry msdynce_name, because the indexer throws for a
        // missing key.
        organization.Fails = request => request is CreateRequest create && create.Target["msdynce_name"].Equals("DefaultDocumentTemplateForQuote");

        Assert.True(package.AfterPrimaryImport());
        Assert.Contains("Error: unable to update settingDefaultDocumentTemplateForQuote: server down", log.ToString());
        // Only the quote template record is missing. The creates after it still ran, in their
        // usual order.
        Assert.Equal(new[]
        {
            "isQuoteAutoGenerateWordDocEnabled = true",
            "isInvoiceAutoGenerateWordDocEnabled = true",
            "DefaultDocumentTemplateForInvoice = 9F35F8D0-1033-4748-86E9-D0921F5F355A",
        }, Settings());
    }

    // The in-memory organization, failing where a test says the server fails.
    private class FailingOrganization : InMemoryOrganization
    {
        /// <summary>
        /// A public field that tests replace. Both overrides pass their argument to it: the request
        /// from Execute, the query from RetrieveMultiple.
        /// </summary>
        public Func<object, bool> Fails = request => false;

        public override OrganizationResponse Execute(OrganizationRequest request)
        {
            // When Fails is true, the override throws "server down" before the in-memory
            // organization sees the request, so nothing is stored.
            return Fails(request) ? throw new InvalidOperationException("server down") : base.Execute(request);
        }

        public override EntityCollection RetrieveMultiple(QueryExpression query)
        {
            return Fails(query) ? throw new InvalidOperationException("server down") : base.RetrieveMultiple(query);
        }
    }
}
