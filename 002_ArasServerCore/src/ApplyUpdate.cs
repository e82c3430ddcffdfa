/*
 * Applies a database update item once, or once per requested iteration, and records it so it is
 * not applied twice. Apply consumes a license when the Feature License item type exists, builds
 * and validates the update item from the request, and parses optional Iterations.
 * ProceedApplyUpdateItem then checks for an earlier application, runs the update and records it,
 * in that order. Each iteration runs in its own transaction under a numbered copy of the item, and
 * the iteration results are combined into one response. Every step writes into outDom, so its
 * fault state decides what follows and which logs are written.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Licensing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
    internal class ApplyUpdate : IApplyUpdate
    {
        private readonly IErrorLookup _errorLookup;
        private readonly ITransactionManager _transactionManager;
        private readonly IApplyUpdateItemValidator _applyUpdateItemValidator;
        private readonly IApplyUpdateLogger _applyUpdateLogger;
        private readonly ICommand<AppliedUpdate.Create.Request, XmlDocument> _createAppliedUpdateCommand;
        private readonly ICommand<AppliedUpdate.RunUpdate.Request, XmlDocument> _runUpdateCommand;
        private readonly IQuery<AppliedUpdate.Get.Request, XmlDocument> _getAppliedUpdateQuery;
        private readonly ICommand<AppliedUpdate.Parse.ParseIterationsTagRequest, AppliedUpdate.Parse.ParseResult> _iterationsParser;
        private readonly ILicenseManager _licenseManager;
        private readonly ICacheItemType _cacheItemType;
        private readonly IActionProcessor _actionProcessor;

        /// <summary>
        /// Message key under which the response lists the numbers of the iterations applied before
        /// a failure.
        /// </summary>
        private const string SuccessfullyAppliedIterationsMessageKey = "successfully_applied_iterations";

        public ApplyUpdate(
            IErrorLookup errorLookup,
            ITransactionManager transactionManager,
            ICommand<AppliedUpdate.Create.Request, XmlDocument> createAppliedUpdateCommand,
            ICommand<AppliedUpdate.RunUpdate.Request, XmlDocument> runUpdateCommand,
            IQuery<AppliedUpdate.Get.Request, XmlDocument> getAppliedUpdateQuery,
            IApplyUpdateItemValidator applyUpdateItemValidator,
            IApplyUpdateLogger applyUpdateLogger,
            ICommand<AppliedUpdate.Parse.ParseIterationsTagRequest, AppliedUpdate.Parse.ParseResult> iterationsParser,
            ILicenseManager licenseManager,
            ICacheItemType cacheItemType,
            IActionProcessor actionProcessor)
        {
            _errorLookup = errorLookup;
            _transactionManager = transactionManager;
            _createAppliedUpdateCommand = createAppliedUpdateCommand;
            _runUpdateCommand = runUpdateCommand;
            _getAppliedUpdateQuery = getAppliedUpdateQuery;
            _applyUpdateItemValidator = applyUpdateItemValidator;
            _applyUpdateLogger = applyUpdateLogger;
            _iterationsParser = iterationsParser;
            _licenseManager = licenseManager;
            _cacheItemType = cacheItemType;
            _actionProcessor = actionProcessor;
        }

        /// <summary>
        /// Executes the apply_update action adhoc
        /// </summary>
        /// <param name="inDom">Method input DOM</param>
        /// <param name="outDom">Method output DOM</param>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // The license is skipped only when no Feature License item type is found.
            if (DoesSkipConsumeLicense() == false)
            {
                _licenseManager.ConsumeLicense("Aras.ApplyUpdate");
            }

            // Both validation failures below have already written their fault into outDom, so
            // Apply just returns.
            ApplyUpdateItem applyUpdateItem = GetValidApplyUpdateItem(inDom, outDom);
            if (applyUpdateItem == null)
            {
                return;
            }

            if (!TryParseIterations(inDom, outDom, out string[] iterations))
            {
                return;
            }

            _applyUpdateLogger.WriteInDomFullLog(inDom, applyUpdateItem.Name);

            if (iterations != null && iterations.Any())
            {
                _applyUpdateLogger.WriteStartIterationsBriefLog(applyUpdateItem.Name, iterations);

                // combinedResponse collects the result Item of every finished iteration under one
                // Result element; it lives across the loop, unlike outDom, which each step
                // reloads.
                XmlDocument combinedResponse = BaseXml.CreateNewXMLDocument();
                Soap.MakeBordersImplementation(combinedResponse, true);
                XmlNode resultNode = combinedResponse.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
                var successfullyAppliedIterations = new List<string>();

                foreach (string iteration in iterations)
                {
                    var builder = new StringBuilder(128);
                    // Each iteration gets its own applied-update number, made of the base number
                    // and the iteration joined by an underscore. For number 'U1' and iteration '3'
                    // it is 'U1_3', and the already-applied check and the record both use it.
                    string applyUpdateItemNumber = builder
                        .AppendFormat(CultureInfo.InvariantCulture, "{0}_{1}", applyUpdateItem.Number, iteration)
                        .ToString();

                    ApplyUpdateItem iteratedApplyUpdateItem = new ApplyUpdateItem(
                     applyUpdateItem.Name,
                     applyUpdateItemNumber,
                     applyUpdateItem.Generation,
                     applyUpdateItem.Update,
                     applyUpdateItem.FailIfAlreadyApplied,
                     iteration);
                    try
                    {
                        // Every iteration runs in a transaction of its own, separate from the
                        // other iterations.
                        _transactionManager.ExecuteInSeparateTransaction((db) =>
                            {
                                ProceedApplyUpdateItem(outDom, iteratedApplyUpdateItem);

                                XmlNode itemNode = outDom.SelectSingleNode(Aras.IOM.Item.XPathResult + "/Item");
                                // When the iteration left a result Item, its number is recorded as
                                // applied and outDom is reloaded with all Items combined so far,
                                // so after the last iteration the response holds the Item of every
                                // iteration.
                                if (itemNode != null)
                                {
                                    successfullyAppliedIterations.Add(applyUpdateItemNumber);
                                    XmlNode newNode = combinedResponse.ImportNode(itemNode, true);
                                    resultNode.AppendChild(newNode);
                                    outDom.LoadXml(combinedResponse.InnerXml);
                                }
                            });

                        // A non-zero fault stops the loop, and the remaining iterations are not
                        // run. The response names the iterations that succeeded, for example
                        // 'U1_1, U1_2' when the third one failed.
                        if (Soap.HasNonZeroFault(outDom))
                        {
                            Soap.SetMessage(outDom, SuccessfullyAppliedIterationsMessageKey, string.Join(", ", successfullyAppliedIterations));
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception, including one rethrown from
                        // IsRunUpdateExecuteSuccessfully, becomes a fault on outDom with the same
                        // success list, and it ends Apply.
                        Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, e.Message, null, e);
                        Soap.SetMessage(outDom, SuccessfullyAppliedIterationsMessageKey, string.Join(", ", successfullyAppliedIterations));
                        WriteFailureLog(outDom, iteratedApplyUpdateItem);
                        return;
                    }
                }
            }
            else
            {
                // Without iterations, the item runs once under its own number and is not wrapped
                // in ExecuteInSeparateTransaction.
                ProceedApplyUpdateItem(outDom, applyUpdateItem);
            }

            // The success log is written only when no step left a non-zero fault; failure logs are
            // written by the step that failed.
            if (!Soap.HasNonZeroFault(outDom))
            {
                WriteSuccessLog(outDom, applyUpdateItem);
            }
        }

        /// <summary>
        /// The order matters: the applied-update record is created only after the update itself
        /// succeeds, so a failed update is not marked as applied and can run again later.
        /// </summary>
        private void ProceedApplyUpdateItem(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            if (IsUpdateItemAlreadyApplied(outDom, applyUpdateItem))
            {
                return;
            }

            if (!IsRunUpdateExecuteSuccessfully(outDom, applyUpdateItem))
            {
                WriteFailureLog(outDom, applyUpdateItem);
                return;
            }

            if (!IsCreateAppliedUpdateExecuteSuccessfully(outDom, applyUpdateItem))
            {
                WriteFailureLog(outDom, applyUpdateItem);
                return;
            }

            // The per-iteration success log is only for the iterated copies, whose Iteration is
            // set; a single run logs its success in Apply.
            if (!string.IsNullOrWhiteSpace(applyUpdateItem.Iteration))
            {
                _applyUpdateLogger.WriteSuccessIterationBriefLog(applyUpdateItem.Name, applyUpdateItem.Iteration);
            }
        }

        private bool IsCreateAppliedUpdateExecuteSuccessfully(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            var createAppliedUpdateResult = _createAppliedUpdateCommand.Execute(
                new AppliedUpdate.Create.Request(
                    applyUpdateItem.Number,
                    applyUpdateItem.Name,
                    applyUpdateItem.Generation));
            // An empty result leaves outDom as the update step left it; otherwise outDom is
            // replaced by the create result.
            if (!string.IsNullOrEmpty(createAppliedUpdateResult.InnerXml))
            {
                outDom.LoadXml(createAppliedUpdateResult.InnerXml);
            }

            // Here success only needs the absence of a non-zero fault, while the update step below
            // fails on any fault.
            return !Soap.HasNonZeroFault(createAppliedUpdateResult);
        }

        private bool IsRunUpdateExecuteSuccessfully(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            try
            {
                var runUpdateResult = _runUpdateCommand.Execute(
                    new AppliedUpdate.RunUpdate.Request(
                        applyUpdateItem.Number,
                        applyUpdateItem.Name,
                        applyUpdateItem.Update.Data,
                        applyUpdateItem.Update.Body,
                        applyUpdateItem.Update.Type,
                        applyUpdateItem.Update.ExecuteAsPrivileged,
                        applyUpdateItem.Iteration));
                if (!string.IsNullOrEmpty(runUpdateResult.InnerXml))
                {
                    outDom.LoadXml(runUpdateResult.InnerXml);
                }

                // Any fault, even one with a zero code, counts as a failed update.
                return !Soap.HasAnyFault(runUpdateResult);
            }
            catch (Exception exception)
            {
                // The fault and the failure log are written before rethrowing, so the response and
                // the logs show the error even though the exception still reaches the caller.
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, exception.Message);
                WriteFailureLog(outDom, applyUpdateItem);
                throw;
            }
        }

        private bool IsUpdateItemAlreadyApplied(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            var queryResult = _getAppliedUpdateQuery.Ask(new AppliedUpdate.Get.Request(applyUpdateItem.Number));
            // Any lookup result that Soap.HasZeroFault does not judge a zero fault is taken to
            // mean this number was already applied.
            if (!Soap.HasZeroFault(queryResult))
            {
                // failIfAlreadyApplied is compared to 'true' ignoring case. When it matches, the
                // repeat is an error; otherwise the earlier result becomes the response and the
                // update is skipped.
                if (string.Equals(applyUpdateItem.FailIfAlreadyApplied, "true", StringComparison.OrdinalIgnoreCase))
                {
                    string message = _errorLookup.Lookup("ApplyUpdate_UpdateAlreadyApplied", applyUpdateItem.Number);
                    Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
                    _applyUpdateLogger.WriteErrorLog(message, applyUpdateItem.Name);
                    WriteFailureLog(outDom, applyUpdateItem);
                    return true;
                }

                outDom.LoadXml(queryResult.InnerXml);
                _applyUpdateLogger.WriteSkipBriefLog(applyUpdateItem.Name, applyUpdateItem.Iteration);
                return true;
            }

            return false;
        }

        private ApplyUpdateItem GetValidApplyUpdateItem(XmlDocument inDom, XmlDocument outDom)
        {
            XmlNode updateNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            // The item is built by the GetApplyUpdateItemFromXmlNode handler through the action
            // processor, and its Iteration is null at this point.
            ApplyUpdateItem applyUpdateItem = _actionProcessor.Process(new GetApplyUpdateItemFromXmlNode(updateNode));

            // A null error means the item is valid; otherwise the error and its details go into
            // the response, and the null return tells Apply to stop.
            var (error, details) = _applyUpdateItemValidator.Validate(applyUpdateItem);
            if (error != null)
            {
                Soap.SetErrorMessage(
                      outDom,
                      FaultCodes.Aras_GeneralServerFault,
                      error,
                      details);
                return null;
            }

            return applyUpdateItem;
        }

        private bool TryParseIterations(XmlDocument inDom, XmlDocument outDom, out string[] iterations)
        {
            // The Iterations element is searched for under any Item in the request; a missing
            // element is passed on as null, and the parser decides what that yields.
            XmlNode iterationsTagNode = inDom.SelectSingleNode("//Item/Iterations");
            AppliedUpdate.Parse.ParseResult parsingResult = _iterationsParser.Execute(
                new AppliedUpdate.Parse.ParseIterationsTagRequest(iterationsTagNode));
            // iterations is set even when parsing fails, so Apply checks the return value before
            // using it.
            iterations = parsingResult.Iterations;
            if (!parsingResult.IsSuccessful)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, parsingResult.ErrorMessage);
                return false;
            }

            return true;
        }

        private void WriteSuccessLog(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            _applyUpdateLogger.WriteOutDomFullLog(outDom, applyUpdateItem.Name);
            _applyUpdateLogger.WriteSuccessBriefLog(applyUpdateItem.Name);
        }

        private void WriteFailureLog(XmlDocument outDom, ApplyUpdateItem applyUpdateItem)
        {
            _applyUpdateLogger.WriteOutDomFullLog(outDom, applyUpdateItem.Name);
            _applyUpdateLogger.WriteFailureBriefLog(applyUpdateItem.Name, applyUpdateItem.Iteration);
        }

        private bool DoesSkipConsumeLicense()
        {
            bool result = false;
            var itemType = _cacheItemType.TryGetItemType(CriteriaType.Name, "Feature License");
            if (itemType is null)
            {
                result = true;
            }

            return result;
        }
    }
}
