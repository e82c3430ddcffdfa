namespace Aras.Server.Core
{
	using System;
	using System.Linq;
	using System.Xml;
	using Aras.IOME;
	using Aras.VisualBasic.CompilerServices;

	/// <summary>
	/// This class shall be used instead of the <see cref="IOMManagerClass.GetNextRevision"/>
	/// because it exposes some versioning methods for public usage.
	/// </summary>
	/// <remarks>
	/// DISCLAIMER: Actual Aras Innovator versioning algorithm is damn mess. If you want to use
	/// any versioning method in this class, then prepare to a tough life with this
	/// mess. Believe me.
	/// </remarks>
	internal class Revisions : Aras.Server.Core.Abstractions.Internal.IRevisions
	{
		private readonly ICacheRevisions _cacheRevisions;
		private readonly Aras.Server.Core.Abstractions.Internal.IErrorLookup _errorLookup;

		public Revisions(ICacheRevisions cacheRevisions, Aras.Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
		{
			_cacheRevisions = cacheRevisions;
			_errorLookup = errorLookup;
		}

		/// <summary>In case the current revision is empty string, method will return first revision.</summary>
		public string GetFirstRevision(ItemTypeInfo itemType) => GetNextRevision(itemType, null);

		/// <summary>
		/// Method returns next revision in terms of versioning for ItemType.
		/// For example: revision is '1', the method will return '2'. If the located revision has already
		/// reached its limit (e.g. revision is "Z" and limitation is "Z"), an exception is thrown
		/// with the error "versioning is exhaused".
		/// </summary>
		public string GetNextRevision(ItemTypeInfo itemType, string currentRevision) => GetNextRevisionOrValidateCurrent(itemType, currentRevision, false);

		/// <summary>
		/// The special method for the InBasket actions. Validates that revision is correct for ItemType (e.g. it exists).
		/// </summary>
		public string ValidateRevision(ItemTypeInfo itemType, string revision) => GetNextRevisionOrValidateCurrent(itemType, revision, true);

		public string GetNextRevisionOrValidateCurrent(ItemTypeInfo itemType, string currentRevision, bool doValidateOnly)
		{
			XmlDocument errDom = BaseXml.CreateNewXMLDocument();
			string revisions;

			try
			{
				revisions = GetRevisionsStr(itemType);
				// An item type with no revision sequence always gets an empty revision.
				if (string.IsNullOrEmpty(revisions))
				{
					return string.Empty;
				}
			}
			catch (RevisionValueNotFoundException)
			{
				// Any sequence lookup failure becomes a general fault naming the sequence and item
				// type.
				var rev = itemType.Revisions;
				var strError = _errorLookup.Lookup("GetRevision_FailedGetRevision", rev, itemType.Name);
				Soap.SetErrorMessage(errDom, FaultCodes.Aras_GeneralServerFault, strError);
				throw new InnovatorServerException(errDom);
			}

			// The sequence is space-separated; for "A B C", a null or empty current revision gives
			// "A".
			string[] revsList = revisions.Split(' ');

			if (string.IsNullOrEmpty(currentRevision))
			{
				return revsList[0];
			}

			int cnt = revsList.Length;
			int i = 0;
			// Compares case-sensitively. i equals cnt when the revision is not in the sequence.
			while (i < cnt && !Operators.CompareString(revsList[i], currentRevision, false).Equals(0))
			{
				i++;
			}

			if (doValidateOnly)
			{
				if (i == cnt)
				{
					var strError = _errorLookup.Lookup("GetRevision_InternalErrorMajorRevInvalid", currentRevision, itemType.Name);
					Soap.SetErrorMessage(errDom, FaultCodes.Aras_GeneralServerFault, strError);
					throw new InnovatorServerException(errDom);
				}
				return currentRevision;
			}

			// For "A B C", "B" gives "C". Both "C" and an unknown revision throw as exceeded.
			if (i < cnt - 1)
			{
				return revsList[i + 1];
			}

			var strErr = _errorLookup.Lookup("VersionItem_RevisionsExceeded");
			Soap.SetErrorMessage(errDom, FaultCodes.Aras_GeneralServerFault, strErr);
			throw new InnovatorServerException(errDom);
		}

		private string GetRevisionsStr(ItemTypeInfo ct)
		{
			string strGenerID = ct.Revisions;

			if (string.IsNullOrEmpty(strGenerID))
			{
				return null;
			}
			string strValue = _cacheRevisions.GetRevisionValue(strGenerID);

			// A sequence id that is set but has no cached value is treated as an error, not as no
			// sequence.
			if (strValue == null)
			{
				throw ServerExceptionFactory.Create(_errorLookup, typeof(RevisionValueNotFoundException));
			}

			return strValue;
		}
	}
}
