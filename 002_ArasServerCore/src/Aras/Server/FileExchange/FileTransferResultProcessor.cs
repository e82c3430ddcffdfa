/*
 * Applies a reported file-exchange transfer result to the stored transaction. The constructor
 * loads the incoming AML into a request Item and resolves the exchange service for its
 * service_provider. DoProcess records the outcome of the first reported file state, creating a
 * File item for downloads. Under a per-database lock, it reloads the whole transaction to decide
 * whether every file has finished and the transaction status must change. When it finalizes,
 * SendAfterTransferAllNotification notifies the service and, for successful downloads, creates a
 * FileExchangePackage linking the files, deleting it again if notification fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.FileExchange;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Microsoft.Extensions.Logging;

namespace Aras.Server.FileExchange
{
   internal class FileTransferResultProcessor : IFileTransferResultProcessor
   {
      /// <summary>
      /// Holds one lock object per database id, shared by all instances in the process; entries are
      /// added lazily by GetSyncObject and never removed.
      /// </summary>
      private static readonly Dictionary<string, object> SyncLocks = new();

      private readonly Item _request;
      private readonly IDatabase _database;
      private readonly Innovator _innovator;
      private readonly IFileExchangeUtils _utils;
      private readonly IFileExchangeService _service;
      private readonly ITransactionManager _transactionManager;
      private readonly ILogger<FileTransferResultProcessor> _logger;

      /// <summary>
      /// outDom is only passed to Soap.MakeBordersImplementation; the processing itself works from
      /// the request item built in the constructor.
      /// </summary>
      public void Process(XmlDocument outDom)
      {
         Soap.MakeBordersImplementation(outDom);

         DoProcess();
      }

      internal FileTransferResultProcessor(
         XmlNode inDom,
         IDatabase database,
         IFileExchangeUtils fileExchangeUtils,
         IServerConnection iomConnection,
         ITransactionManager transactionManager,
         ILoggerFactory loggerFactory)
      {
         _database = database;
         _innovator = new Innovator(iomConnection);
         _utils = fileExchangeUtils;

         _request = _innovator.newItem();
         _request.loadAML(inDom.OuterXml);

         _transactionManager = transactionManager;
         _logger = loggerFactory.CreateLogger<FileTransferResultProcessor>();

         // The service_provider value picks the IFileExchangeService implementation used later for
         // AfterTransferAllNotification.
         var serviceProvider = _request.getProperty("service_provider");

         try
         {
            var fileExchangeFactory = new FileExchangeServiceFactory(iomConnection);
            _service = fileExchangeFactory.CreateExchangeService(serviceProvider);
         }
         catch (Exception)
         {
            // Any factory failure is replaced by this exception, which carries the full request
            // XML in its message; the original exception is not attached as inner exception.
            throw new NotSupportedException(
               string.Format(
                  CultureInfo.InvariantCulture,
                  "Unsupported service provider - {0}",
                  inDom.OuterXml));
         }
      }

      private void DoProcess()
      {
         // Case-insensitive match against the Upload enum name; any other txn_type value is
         // handled as a download.
         var isUploadTxn = string.Compare(
            _request.getProperty("txn_type"),
            FileExchangeTxnType.Upload.ToString(),
            StringComparison.OrdinalIgnoreCase) == 0;

         var fileStates = _request.getRelationships("FileExchangeTxnState");
         var hasFileStates = fileStates.getItemCount() > 0;

         if (hasFileStates)
         {
            // Only the first reported state is applied here; DoNeedUpdateTxn later inspects every
            // stored state of the transaction.
            var fileState = fileStates.getItemByIndex(0);
            var idToNameMap = new Dictionary<string, string>();

            // error defaults to null and status to an empty string when the properties are absent.
            var error = fileState.getProperty("error", null);
            var status = fileState.getProperty("status", string.Empty);

            // An in-progress report only refreshes the status and returns, so no finalization is
            // attempted until a file reports a final state.
            if (string.Compare(status, ExchangeStatus.InProgress.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
               _utils.UpdateFileExchangeStatus(_request, null, ExchangeStatus.InProgress, true, null);
               return;
            }

            var fileIsUploaded = false;
            string fileId, fileName;
            if (isUploadTxn)
            {
               fileId = fileState.getProperty("file_id");
               fileName = fileState.getProperty("file_name");
               fileIsUploaded = true;
            }
            else
            {
               // For downloads the locals are filled the other way round, and CreateFileItem
               // declares its parameters as (fileId, fileName), so the new File gets the state's
               // file_id as its id and file_name as its filename.
               fileId = fileState.getProperty("file_name");
               fileName = fileState.getProperty("file_id");
               var fileSize = fileState.getProperty("file_size");
               var fileType = fileState.getProperty("file_type");
               var mimeType = fileState.getProperty("mimetype");
               var fileChecksum = fileState.getProperty("file_checksum");

               try
               {
                  CreateFileItem(fileName, fileId, fileSize, fileType, mimeType, fileChecksum);
               }
               catch (Exception e)
               {
                  // A failure creating the File item is not propagated; it becomes this file's
                  // error and forces the ErrorOccurred status below.
                  error = e.Message;
                  status = ExchangeStatus.ErrorOccurred.ToString();
               }
            }

            idToNameMap.Add(fileId, fileName);

            Dictionary<string, string> idToErrorsMap = null;

            // Errors are keyed by the state's file_id property in both directions, independent of
            // the local fileId.
            if (!string.IsNullOrEmpty(error))
            {
               idToErrorsMap = new Dictionary<string, string>();
               idToErrorsMap.Add(fileState.getProperty("file_id"), error);
            }

            // Any status other than ErrorOccurred, including an empty one, is recorded as Success.
            var fileStatus = ExchangeStatus.Success;

            if (string.Compare(status, ExchangeStatus.ErrorOccurred.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
               fileStatus = ExchangeStatus.ErrorOccurred;
            }

            _utils.UpdateFileExchangeStatus(_request, idToNameMap, fileStatus, fileIsUploaded, idToErrorsMap);
         }
         else
         {
            // Without file states, an ErrorOccurred transaction is recorded at once and returns;
            // any other txn_status falls through and is finalized from the request's own value.
            if (string.Compare(
                   _request.getProperty("txn_status"),
                   ExchangeStatus.ErrorOccurred.ToString(),
                   StringComparison.OrdinalIgnoreCase)
                == 0)
            {
               _utils.UpdateFileExchangeTxn(
                  _request,
                  null,
                  ExchangeStatus.ErrorOccurred,
                  true,
                  _request.getProperty("error"),
                  -1);
               return;
            }
         }

         var isFinalized = false;
         // With file states, the new item is only a placeholder; DoNeedUpdateTxn replaces it with
         // the stored transaction inside the lock.
         var fileExchangeTxn = hasFileStates ? _innovator.newItem() : _request;
         var resultTxnStatus = ExchangeStatus.ErrorOccurred;

         // Because each file's status is written before this point, two final reports for one
         // transaction could both see every file finished. The lock makes the second caller run
         // DoNeedUpdateTxn only after the first has written txn_status, so the second gets null
         // and does not finalize again.
         lock (GetSyncObject())
         {
            // A null result means there is nothing to finalize yet, or the stored status already
            // matches.
            var updateTxnStatus = hasFileStates
               ? DoNeedUpdateTxn(out fileExchangeTxn)
               : fileExchangeTxn.getProperty("txn_status");

            if (updateTxnStatus != null)
            {
               isFinalized = true;

               // Every value other than Success leaves the result at ErrorOccurred.
               if (string.Compare(updateTxnStatus, ExchangeStatus.Success.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
               {
                  resultTxnStatus = ExchangeStatus.Success;
               }

               string errorMsg = null;

               if (hasFileStates)
               {
                  if (resultTxnStatus == ExchangeStatus.ErrorOccurred)
                  {
                     errorMsg = "Failures transferring some of the transaction files";
                  }
               }
               else
               {
                  errorMsg = _request.getProperty("error");
               }

               // A failure writing the final status is only logged, and the notification below
               // still runs.
               try
               {
                  _utils.UpdateFileExchangeTxn(
                     _request,
                     null,
                     resultTxnStatus,
                     true,
                     errorMsg,
                     -1);
               }
               catch (Exception exception)
               {
                  if (_logger.IsEnabled(LogLevel.Warning))
                  {
                     _logger.LogWarning(
                        exception,
                        "Failed to set 'FileExchangeTxn' statuses to {ExchangeStatus} on transaction with ID: {Id} - {InnerException}; (Original error: {OriginalException})",
                        resultTxnStatus,
                        _request.getID(),
                        exception.Message,
                        errorMsg);
                  }
               }
            }
         }

         // The notification runs outside the lock, so slow service calls do not block other
         // results for the same database.
         if (isFinalized)
         {
            SendAfterTransferAllNotification(isUploadTxn, resultTxnStatus, hasFileStates, fileExchangeTxn);
         }
      }

      private void SendAfterTransferAllNotification(
         bool isUploadTxn,
         ExchangeStatus ts,
         bool hasFileStates,
         Item fileExchangeTxn)
      {
         try
         {
            Item newPackage = null;

            // A package is built only for successful downloads, from the transaction's stored
            // FileExchangeTxnState rows.
            if (!isUploadTxn && ts == ExchangeStatus.Success)
            {
               newPackage = CreateNewPackage(fileExchangeTxn);
            }

            // The service is notified only when the request carried file states; a package created
            // without them is not linked to a transaction here.
            if (hasFileStates)
            {
               try
               {
                  _service.AfterTransferAllNotification(_request);

                  if (newPackage != null)
                  {
                     // Links the new package to the stored transaction and resets it to
                     // NotStarted, passing false where the earlier updates pass true.
                     _utils.UpdateFileExchangeTxn(
                        fileExchangeTxn,
                        newPackage,
                        ExchangeStatus.NotStarted,
                        false,
                        null,
                        -1);
                  }
               }

               catch (Exception exception)
               {
                  // If notification or linking fails, a download's package is deleted. Deletion
                  // errors are only logged, so the rethrow below propagates the original
                  // exception.
                  try
                  {
                     if (!isUploadTxn)
                     {
                        DeletePackage(newPackage);
                     }
                  }
                  catch (Exception deletePackageException)
                  {
                     if (_logger.IsEnabled(LogLevel.Warning))
                     {
                        _logger.LogWarning(
                           deletePackageException,
                           "Failed to delete 'FileExchangePackage' with ID: {Id} - {InnerException}; (Original error: {OriginalException})",
                           newPackage?.getID(),
                           deletePackageException.Message,
                           exception.Message);
                     }
                  }

                  throw;
               }
            }
         }
         catch (Exception exception)
         {
            // Any failure in this method, including package creation, marks the transaction
            // ErrorOccurred with that exception's message before rethrowing.
            try
            {
               _utils.UpdateFileExchangeTxn(
                  _request,
                  null,
                  ExchangeStatus.ErrorOccurred,
                  true,
                  exception.Message,
                  -1);
            }
            catch (Exception e)
            {
               if (_logger.IsEnabled(LogLevel.Warning))
               {
                  _logger.LogWarning(
                     e,
                     "Failed to set 'FileExchangeTxn' statuses to {ExchangeStatus} on transaction with ID:{Id} - {InnerException}; (Original error: {OriginalException})",
                     ExchangeStatus.ErrorOccurred,
                     _request.getID(),
                     e.Message,
                     exception.Message);
               }
            }

            throw;
         }
      }

      /// <summary>
      /// Returns the status string the transaction should be set to, or null when it must not
      /// change. For example, with states Success and ErrorOccurred and a stored txn_status of
      /// InProgress, it returns ErrorOccurred. If txn_status is already ErrorOccurred, it returns
      /// null.
      /// </summary>
      private string DoNeedUpdateTxn(out Item fileExchangeTxn)
      {
         var originalTxnQuery = _innovator.newItem("FileExchangeTxn", "get");
         originalTxnQuery.setAttribute("config_path", ".|FileExchangeTxnState");
         // The select list pairs with config_path: the fields after the bar are read from the
         // FileExchangeTxnState level, one level deep.
         originalTxnQuery.setAttribute("select", "txn_number,txn_status,service_provider,data,comments,|status,file_id");
         originalTxnQuery.setAttribute("levels", "1");
         originalTxnQuery.setID(_request.getID());

         fileExchangeTxn = originalTxnQuery.apply();

         // A failed reload is logged and rethrown, which aborts DoProcess while the lock is
         // released by the lock statement.
         if (fileExchangeTxn.isError())
         {
            _logger.LogWarning(
               "Error in Aras.Server.FileExchange.FileTransferResultProcessor.updateTxnIfNeeded(): {ErrorString}",
               fileExchangeTxn.getErrorString());
            throw new ApplicationException(
               string.Format(
                  CultureInfo.InvariantCulture,
                  "Error in Aras.Server.FileExchange.FileTransferResultProcessor.updateTxnIfNeeded(): {0}",
                  fileExchangeTxn.getErrorString()));
         }

         var fileStates = fileExchangeTxn.getRelationships("FileExchangeTxnState");
         var count = fileStates.getItemCount();
         var hasErrorState = false;

         for (var i = 0; i < count; i++)
         {
            var fileState = fileStates.getItemByIndex(i);
            var status = fileState.getProperty("status");

            // Any file still in progress or not started means the transaction is not finished, so
            // the scan stops at once.
            if (string.Compare(status, ExchangeStatus.InProgress.ToString(), StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(
                   status,
                   ExchangeStatus.NotStarted.ToString(),
                   StringComparison.OrdinalIgnoreCase) == 0)
            {
               return null;
            }

            if (string.Compare(status, ExchangeStatus.ErrorOccurred.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
            {
               hasErrorState = true;
            }
         }

         var txnStatus = fileExchangeTxn.getProperty("txn_status");

         // Because && binds tighter than ||, this returns null when the stored status already
         // reflects the states: ErrorOccurred with an error present, or Success with none.
         if (string.Compare(txnStatus, ExchangeStatus.ErrorOccurred.ToString(), StringComparison.OrdinalIgnoreCase) == 0
             && hasErrorState
             || string.Compare(txnStatus, ExchangeStatus.Success.ToString(), StringComparison.OrdinalIgnoreCase) == 0
             && !hasErrorState)
         {
            return null;
         }

         return !hasErrorState ? ExchangeStatus.Success.ToString() : ExchangeStatus.ErrorOccurred.ToString();
      }

      private void CreateFileItem(
         string fileId,
         string fileName,
         string fileSize,
         string fileType,
         string mimeType,
         string checksum)
      {
         // Looks up the FileInPackage permission whose id is assigned to the new File item.
         var permissionQuery = _innovator.newItem("Permission", "get");
         permissionQuery.setProperty("name", "FileInPackage");

         permissionQuery = permissionQuery.apply();

         var inPackagePermissionId = permissionQuery.getID();

         var vaultUrl = _utils.GetUserDefaultVaultUrl();

         // The Located relationship places the file in the user's default vault.
         var locatedRelationship = _innovator.newItem("Located", "add");
         locatedRelationship.setProperty("related_id", vaultUrl.getID());

         // The query variable is reused for the File add request.
         permissionQuery = _innovator.newItem("File", "add");
         permissionQuery.setID(fileId);
         permissionQuery.setProperty("filename", fileName);
         permissionQuery.setProperty("file_size", fileSize);
         permissionQuery.setProperty("file_type", fileType);
         permissionQuery.setProperty("mimetype", mimeType);
         permissionQuery.setProperty("checksum", checksum);
         permissionQuery.setProperty("permission_id", inPackagePermissionId);
         permissionQuery.addRelationship(locatedRelationship);

         // The add is committed in its own transaction, and an error result becomes an
         // ApplicationException that DoProcess turns into this file's error.
         _transactionManager.ExecuteInSeparateTransaction(
            _ =>
            {
               permissionQuery = permissionQuery.apply();

               if (permissionQuery.isError())
               {
                  throw new ApplicationException(permissionQuery.getErrorString());
               }
            });
      }

      private Item CreateNewPackage(Item fileExchangeTxn)
      {
         var cultureInfo = CultureInfo.InvariantCulture;

         // With comments "Q1", service_provider "SP" and txn_number "42", the description becomes
         // "Q1[Downloaded from SP on <UTC time> (UTC) - File Exchange Transaction #: 42]". The
         // time format uses hyphens between hours, minutes and seconds.
         const string commentsFormat = "{0}[Downloaded from {1} on {2} (UTC) - File Exchange Transaction #: {3}]";
         const string dateTimeFormat = "yyyy-MM-dd HH-mm-ss";

         var comments = string.Format(
            cultureInfo,
            commentsFormat,
            fileExchangeTxn.getProperty("comments"),
            fileExchangeTxn.getProperty("service_provider"),
            DateTime.UtcNow.ToString(dateTimeFormat, CultureInfo.InvariantCulture),
            fileExchangeTxn.getProperty("txn_number"));

         var packageQuery = _innovator.newItem("FileExchangePackage", "add");
         packageQuery.setProperty("classification", "Download");
         packageQuery.setProperty("description", comments);

         var fileStates = fileExchangeTxn.getRelationships("FileExchangeTxnState");

         var count = fileStates.getItemCount();

         // Adds one FileExchangePackageFile per state, pointing at that state's file_id.
         for (var i = 0; i < count; i++)
         {
            var relationship = _innovator.newItem("FileExchangePackageFile", "add");
            relationship.setProperty("related_id", fileStates.getItemByIndex(i).getProperty("file_id"));
            packageQuery.addRelationship(relationship);
         }

         Item newPackage = null;

         // The package is committed in its own transaction; the applied result, not the query, is
         // returned so its id can be linked or deleted later.
         _transactionManager.ExecuteInSeparateTransaction(
            _ =>
            {
               newPackage = packageQuery.apply();

               if (newPackage.isError())
               {
                  throw new ApplicationException(newPackage.getErrorString());
               }
            });

         return newPackage;
      }

      private void DeletePackage(Item fileExchangePackage)
      {
         var packageDeletion = _innovator.newItem("FileExchangePackage", "delete");
         packageDeletion.setID(fileExchangePackage.getID());

         // Deletion runs in a separate transaction, and an error result is raised as
         // ApplicationException for the caller to log.
         _transactionManager.ExecuteInSeparateTransaction(
            _ =>
            {
               packageDeletion = packageDeletion.apply();

               if (packageDeletion.isError())
               {
                  throw new ApplicationException(packageDeletion.getErrorString());
               }
            });
      }

      /// <summary>
      /// Returns the lock object for the current database id, creating it on first use.
      /// </summary>
      private object GetSyncObject()
      {
         var id = _database.Id;
         // The Dictionary is not thread-safe, so lookup and insert happen under its own lock to
         // keep one object per id.
         lock (SyncLocks)
         {
            if (!SyncLocks.ContainsKey(id))
            {
               SyncLocks.Add(id, new object());
            }

            return SyncLocks[id];
         }
      }
   }
}
