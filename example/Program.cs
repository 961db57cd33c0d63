// Does the package deployer's part. Argument: the organization's language code; none, no organization.
using System.ComponentModel.Composition.Hosting;
using Microsoft.Uii.Common.Entities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

var folder = AppContext.BaseDirectory;
// MEF scans only PVSPackage.dll in the run folder. GetExportedValue throws unless exactly one
// IImportExtensions export is found there.
using var container = new CompositionContainer(new DirectoryCatalog(folder, "PVSPackage.dll"));
var package = container.GetExportedValue<IImportExtensions>();

var organization = new InMemoryOrganization();
// Without an argument no organization record is made. int.Parse throws on an argument that is not
// a number.
if (args.Length > 0)
{
    organization.Execute(new CreateRequest { Target = new Entity("organization") { ["languagecode"] = int.Parse(args[0]) } });
}
package.CrmSvc = organization;
package.PackageLog = new PackageLogWriter(Console.Out);

Console.WriteLine(package.GetLongNameOfImport);
Console.WriteLine(package.GetImportPackageDescriptionText);
var dataFolder = Path.Combine(folder, package.GetImportPackageDataFolderName);
// Exits with 1 before any stage runs if the data folder lacks ImportConfig.xml.
if (!File.Exists(Path.Combine(dataFolder, "ImportConfig.xml")))
{
    Console.WriteLine("No ImportConfig.xml in " + dataFolder);
    return 1;
}

package.InitializeCustomExtension();
if (!package.BeforeImportStage())
{
    Console.WriteLine("BeforeImportStage stopped the import");
    return 1;
}
package.BeforeApplicationRecordImport(new ApplicationRecord());
package.RunSolutionUpgradeMigrationStep(package.GetLongNameOfImport, "1.0.0.0", "1.0.1.0", Guid.NewGuid(), Guid.NewGuid());
package.AfterPrimaryImport();

// Prints the settings records in the order they were made. Each record must hold both columns,
// since the stub's indexer throws for a missing one.
var settings = new QueryExpression("msdynce_salessmbdefaultsettings") { ColumnSet = new ColumnSet("msdynce_name", "msdynce_settingvalue") };
foreach (var setting in organization.RetrieveMultiple(settings).Entities)
{
    Console.WriteLine(setting["msdynce_name"] + " = " + setting["msdynce_settingvalue"]);
}
Console.WriteLine(package.GetNameOfImport(false));
return 0;
