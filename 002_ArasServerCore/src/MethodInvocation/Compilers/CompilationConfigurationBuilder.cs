/*
 * Builds the compile options for one server method by merging server operating parameters with
 * per-method settings. The debug flag, temp directory and warnings-as-errors flag come from the
 * server config, and referenced assemblies are taken from the mapped "bin" folder. Warnings become
 * errors if the server-wide parameter, the method's own TreatWarningsAsErrors flag or membership
 * in the fixed name list says so. These are checked in that order, and the list lookup runs only
 * when the first two are both false.
 */
using System;
using System.IO;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal class CompilationConfigurationBuilder : ICompilationConfigurationBuilder
    {
        /// <summary>
        /// Method names whose builds have warnings treated as errors, whatever the server or method
        /// flags say. An entry takes effect only when it is equal, with the same case, to the value
        /// passed to GetTreatWarningAsErrorSettingForSpecificMethod.
        /// </summary>
        private static readonly string[] MethodsThatCompileWithoutWarnings =
        {
            "Methods Summary",
            "Add to select vault_url_pattern",
            "Activity2Update Validation",
            "APQP_isValueInList",
            "APQP_unlockAllGrid",
            "APQP_onAfterAddPartChar",
            "APQP_onBeforeAddUpdatePP",
            "Associate files",
            "Build Dashboard",
            "Business Calendar Compile",
            "Calculate Metric Value",
            "CAD init mass conversion",
            "CAD native clean props",
            "CAD native init dependencies",
            "CAD native set props",
            "Calculate Average Release Time",
            "Cause Occurrence Frequency",
            "checkChars",
            "Check if parent is CAD",
            "Check,Setup Project For Update",
            "configuration_onafterget",
            "ConflictDetection_NO_PERMISSION",
            "ConflictDetection_NOT_LATEST",
            "ConflictDetection_NOT_LOCKED",
            "ConflictDetection_NOT_UNIQUE",
            "Control Detection Frequency",
            "Core_ItemTypeHistoryConfigReport",
            "dailyUpdate",
            "Effect Severity Frequency",
            "FE_ChangeFileName",
            "FE_CopyFileToContainer",
            "FE_DeleteFileExchangePackageFile",
            "FE_GetFilesFromItemtype",
            "FE_GetItemTypeForDilaogAddFile",
            "FE_PromoteFileExchangePackage",
            "FE_SaveAsFileExchangePackage",
            "FE_SetFilePackageProperties",
            "FE_SetInitValueToPackageFiles",
            "FE_UpdateFileExchangePackage",
            "FE_UpdatePackageAfterAssignTeam",
            "FeatureLicenseKeyedName",
            "FMEA_Action_checkIsAlias",
            "Identity Membership Report",
            "ItemType Definition Report",
            "GetClassWhereUsed",
            "GroupResubmitReplicationTxn",
            "History_whereTemplateUsed",
            "Identity_IsClassificationValid",
            "IdentityMemberValidation",
            "OnAfterAddActivityAssignment",
            "OnAfterGet_Operation",
            "onBeforeAddReadPriority",
            "OnBeforeAddSequence",
            "onBeforeAddUpdateLocated",
            "OnBeforeAddUpdateSavedSearch",
            "onBeforeAddVariable",
            "onCompleteActivity",
            "onAfterUpdate FMEA Acion",
            "OnBeforeLockFMEA",
            "RenameFile",
            "Schedule Project",
            "Update Project",
            "UpdateActivity2",
            "Validate Activity2 Assignment",
            "PE_CheckChangeItemUsage",
            "PE_clean_has_change_pending_prop",
            "PE_clean_has_files_prop",
            "PE_CreateNewRevision",
            "PE_DynamicWorkflowAssignments",
            "PE_EditAML",
            "PE_EnforceSharedFile",
            "PE_GetResolvedStructure",
            "PE_ManualRelease",
            "PE_MCO_PostReleasedHandler",
            "PE_MCOAffectedPartPromotion",
            "PE_OnChangeItemReleased",
            "PE_populate_related_id_item",
            "PE_RollupAllPartsInDB",
            "PE_SearchPartCircularReferences",
            "PE_update_has_files_flag",
            "PM_onAfterUpdateAct2Assgmnts",
            "Project Rollup",
            "PM_hndle_scheduling_update_modes",
            "PM_SU_modes_onAfterUnlock",
            "restrictAffectedTypeOnServer",
            "ResubmitReplicationTxn",
            "Set Federated Prop vault_url",
            "Set Release Date",
            "ShowProjectInternals",
            "Task AfterGet",
            "Task BeforeGet",
            "TeamIdentity_IsTeamRoleValid"
        };
        
        private readonly IServerEnvironment _serverEnvironment;

        public CompilationConfigurationBuilder(IServerEnvironment serverEnvironment)
        {
            _serverEnvironment = serverEnvironment;
        }

        public ServerMethodCompilationOptions GetCompilationConfiguration(ServerMethodAssemblyInfo assemblyInfo, CacheMethodInfo method)
        {
            var serverConfig = _serverEnvironment.ServerConfig;
            // DebugServerMethod defaults to "false" when the parameter is absent, giving a
            // non-debug build.
            var isDebug = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(serverConfig.GetOperatingParameter("DebugServerMethod", "false"));
            // When ServerMethodTempDir is not configured, the system temp path is used for the
            // generated files.
            var assemblyTempDirectory = Aras.VisualBasic.CompilerServices.Conversions.ToString(serverConfig.GetOperatingParameter("ServerMethodTempDir", Path.GetTempPath()));
            var treatWarningsAsErrors = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(serverConfig.GetOperatingParameter("TreatMethodWarningsAsErrors", "false")) || method.TreatWarningsAsErrors;

            // The name list is consulted only as a last resort, so it can turn warnings into
            // errors but can never turn them back off.
            if (!treatWarningsAsErrors)
            {
                treatWarningsAsErrors = GetTreatWarningAsErrorSettingForSpecificMethod(assemblyInfo.MethodId);
            }

            return new ServerMethodCompilationOptions(assemblyInfo)
            {
                TreatWarningsAsErrors = treatWarningsAsErrors,
                AssemblyTempDirectory = assemblyTempDirectory, 
                IsDebug = isDebug,
                ReferencedAssembliesLocation = _serverEnvironment.ServerMapPath("bin")
            };
        }

        /// <summary>
        /// Array.IndexOf compares with default string equality, which is ordinal and
        /// case-sensitive, and scans the list linearly. For example, "Project Rollup" matches but
        /// "project rollup" does not.
        /// </summary>
        private static bool GetTreatWarningAsErrorSettingForSpecificMethod(string methodName)
        {
            return Array.IndexOf(MethodsThatCompileWithoutWarnings, methodName) != -1;
        }
    }
}
