/*
 * Runs as a package deployment import extension that, after the primary import, seeds default rows
 * in the msdynce_salessmbdefaultsettings table. AfterPrimaryImport calls updateSalesSMBSettings,
 * which resolves the organization through WhoAmI, reads its language code, queries existing
 * settings by name and creates only the ones not yet present. Every service call goes through the
 * inherited CrmSvc, and failures are logged through PackageLog rather than thrown to the
 * deployment. The remaining members either do nothing or return fixed names and descriptions for
 * the package.
 */
using System;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using Microsoft.Uii.Common.Entities;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using System.Diagnostics;

namespace PVSPackage
{
    /// <summary>
    /// The MEF Export lets the deployment host discover this class as an IImportExtensions
    /// implementation.
    /// </summary>
    [Export(typeof(IImportExtensions))]
    public class PackageTemplate : ImportExtension
    {
        #region Initialization

        public override void InitializeCustomExtension()
        {
            // Do nothing
        }

        /// <summary>
        /// Returning true lets the import continue to the next stage.
        /// </summary>
        public override bool BeforeImportStage()
        {
            // Do nothing
            return true;
        }

        public override ApplicationRecord BeforeApplicationRecordImport(ApplicationRecord app)
        {
            // Do nothing
            return app;
        }

        public override void RunSolutionUpgradeMigrationStep(string solutionName, string oldVersion, string newVersion, Guid oldSolutionId, Guid newSolutionId)
        {
            // Delegates to the base behaviour and adds no migration logic of its own.
            base.RunSolutionUpgradeMigrationStep(solutionName, oldVersion, newVersion, oldSolutionId, newSolutionId);
        }

        #endregion Initialization

        #region Perform Import Actions

        public override bool AfterPrimaryImport()
        {
          
            // Exceptions escaping updateSalesSMBSettings, such as those from the WhoAmI or
            // organization retrieval calls, which have no local handling, are logged here, so a
            // settings failure does not stop the deployment.
            try
            {
                updateSalesSMBSettings();
            }

            catch (Exception ex)
            {
                PackageLog.Log("Some of the sales SMB settings were not updated", TraceEventType.Error, ex);

            }
           
            // Reports success whether or not the settings were written.
            return true;
        }

        private void updateSalesSMBSettings()
        {
            PackageLog.Log("Updating the Default Settings table from PVS", TraceEventType.Information);
            // These names filter the query below; the existence checks further down repeat the
            // same literals instead of reading this array.
            string[] DefaultSettings = new string[] { "isQuoteAutoGenerateWordDocEnabled",
                "isInvoiceAutoGenerateWordDocEnabled",
                "DefaultDocumentTemplateForQuote",
                "DefaultDocumentTemplateForInvoice" };
            Guid organizationId = RetrieveOrganizationId();
            // Guid.Empty is treated as an unresolved organization, and no settings are touched in
            // that case.
            if(organizationId == Guid.Empty)
            {
                PackageLog.Log("OrganizationId is null. Skipping further steps.", TraceEventType.Error);
                return;
            }

            // The language code is needed to build the two template identifiers further down.
            int? lcid = RetrieveLanguageCodeOfOrganization(organizationId);
            if (lcid == null)
            {
                PackageLog.Log("Could not retrieve LCID. Skipping further steps.", TraceEventType.Error);
                return;
            }
            PackageLog.Log("Retrieving the default settings to check if they exist already", TraceEventType.Information);
            EntityCollection result = RetrieveSettingsInSalesSMB(DefaultSettings);

            // A null result means the query threw and was logged in RetrieveSettingsInSalesSMB; an
            // empty collection means none exist yet, so all four settings are created.
            if (result != null)
            {
                var records = result.Entities;
                // Check if the setting exists in SalesSMB Default Settings table
                if (!IsSettingExists("isQuoteAutoGenerateWordDocEnabled", records))
                {
                    AddSettingsInSalesSMB("isQuoteAutoGenerateWordDocEnabled", "true");
                }
                if (!IsSettingExists("isInvoiceAutoGenerateWordDocEnabled", records))
                {
                    AddSettingsInSalesSMB("isInvoiceAutoGenerateWordDocEnabled", "true");
                }
                if (!IsSettingExists("DefaultDocumentTemplateForQuote", records))
                {
                    // The language code becomes the second group of the identifier; for an LCID of
                    // 1033 the stored value is D1004E38-1033-461C-AA0E-7043F80C49CB.
                    AddSettingsInSalesSMB("DefaultDocumentTemplateForQuote", "D1004E38-" + lcid + "-461C-AA0E-7043F80C49CB");
                }
                if (!IsSettingExists("DefaultDocumentTemplateForInvoice", records))
                {
                    AddSettingsInSalesSMB("DefaultDocumentTemplateForInvoice", "9F35F8D0-" + lcid + "-4748-86E9-D0921F5F355A");
                }
                PackageLog.Log("Done Writing the Default Settings", TraceEventType.Information);
            }
            else
            {
                PackageLog.Log("exception occured while retrieving the default settings records from DB", TraceEventType.Error);
            }

        }

        /// <summary>
        /// Matches when any attribute value of any returned record equals the given name, not only
        /// msdynce_name; an empty collection returns false.
        /// </summary>
        private bool IsSettingExists(string setting, DataCollection<Entity> results)
        {
            foreach (var record in results)
            {
                if (record.Attributes.Values.Contains(setting))
                {
                    return true;
                }

            }
            return false;
        }

        private EntityCollection RetrieveSettingsInSalesSMB(string[] DefaultSettings)
        {
            EntityCollection result = null;
            QueryExpression query = new QueryExpression("msdynce_salessmbdefaultsettings");
            query.ColumnSet.AddColumn("msdynce_name");
            query.ColumnSet.AddColumn("msdynce_settingvalue");
            query.ColumnSet.AddColumn("msdynce_salessmbdefaultsettingsid");
            // The In operator restricts the result to rows whose name is one of the given
            // settings.
            query.Criteria.AddCondition("msdynce_name", ConditionOperator.In, DefaultSettings);

            try
            {
                // On failure the exception is logged and null is returned, which the caller reads
                // as a retrieval error.
                result = CrmSvc.RetrieveMultiple(query);
            }
            catch(Exception ex)
            {
                PackageLog.Log("unable to retrieve default settings records", TraceEventType.Error, ex);
            }

            return result;
        }

        private void AddSettingsInSalesSMB(string settingName, string settingValue)
        {
            // Only name and value are set, so the record id is left for the server to assign.
            CreateRequest create = new CreateRequest();
            create.Target = new Entity("msdynce_salessmbdefaultsettings");
            create.Target["msdynce_name"] = settingName;
            create.Target["msdynce_settingvalue"] = settingValue;
            try
            {
                // A failed create is logged and swallowed, so the caller goes on to attempt the
                // remaining settings.
                CrmSvc.Execute(create);
            }
            catch(Exception ex)
            {
                PackageLog.Log("unable to update setting"+settingName, TraceEventType.Error, ex);
            }

        }
        private int? RetrieveLanguageCodeOfOrganization(Guid orgId)
        {
            var org = CrmSvc.Retrieve("organization", orgId, new ColumnSet("languagecode"));
            if(org == null)
            {
                return null;
            }
            // GetAttributeValue<int> returns 0 when the column is absent, so a missing language
            // code yields 0 rather than null.
            return org.GetAttributeValue<int>("languagecode");
        }
        private Guid RetrieveOrganizationId()
        {
            // The cast expects Execute to return a WhoAmIResponse, whose OrganizationId identifies
            // the caller's organization.
            var response = (WhoAmIResponse)CrmSvc.Execute(new WhoAmIRequest());
            return response.OrganizationId;
        }

        #endregion Perform Import Actions

        #region Override methods

        /// <summary>
        /// Returns the same display name whether plural is true or false.
        /// </summary>
        public override string GetNameOfImport(bool plural)
        {
            return "Dynamics 365 for Sales, Business edition";
        }

        public override string GetImportPackageDataFolderName
        {
            get
            {
                // The same string is returned by GetLongNameOfImport.
                return "msdynce_SalesBusiness";
            }
        }

        public override string GetImportPackageDescriptionText
        {
            get { return "This package contains components of Dynamics 365 for Sales, Business edition"; }
        }

        public override string GetLongNameOfImport
        {
            get { return "msdynce_SalesBusiness"; }
        }

        #endregion Override methods
    }
}
