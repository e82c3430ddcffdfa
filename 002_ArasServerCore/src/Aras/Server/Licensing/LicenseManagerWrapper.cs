using System;
using System.Collections.Generic;
using System.Reflection;

namespace Aras.Server.Licensing
{
  /// <summary>
  /// License Manager developed by third party company.
  /// </summary>
  internal class LicenseManagerWrapper : ILicenseManager
  {
    /// <summary>
    /// Created on first use and then reused, so one instance of the declaring type serves every
    /// call.
    /// </summary>
    private object _instance;
    private readonly MethodInfo _validateMethod;

    /// <summary>
    /// Initializes a new instance of the <see cref="Aras.Server.Licensing.LicenseManagerWrapper"/> class.
    /// </summary>
    /// <param name="validateMethod">Validate method info.</param>
    internal LicenseManagerWrapper(MethodInfo validateMethod)
    {
      this._validateMethod = validateMethod;
    }

    /// <summary>
    /// Static methods need no target; instance methods need a public parameterless constructor.
    /// </summary>
    private object GetInstanceToRunValidateMethodOn()
    {
      if (this._validateMethod.IsStatic)
      {
        return null;
      }

      // The null check and the assignment are not locked, so parallel first calls may each create
      // an instance.
      if (this._instance == null)
      {
        this._instance = this._validateMethod.DeclaringType.GetConstructor(Type.EmptyTypes).Invoke(null);
      }

      return this._instance;
    }

    /// <summary>
    /// Releases all consumed licenses.
    /// </summary>
    /// <param name="sessionId">The session id.</param>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public void ReleaseAllLicensesConsumedInSpecificSession(string sessionId)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Validates the given license, registers it for current session and retrieves the array of license Ids of consumed features.
    /// </summary>
    /// <param name="licenseId">The license id.</param>
    /// <returns>The array of Ids of consumed licenses.</returns>
    public string Validate(string licenseId)
    {
      object instanceToRunValidateOn = this.GetInstanceToRunValidateMethodOn();
      // Exceptions thrown by the target come back wrapped in TargetInvocationException.
      return Aras.VisualBasic.CompilerServices.Conversions.ToString(this._validateMethod.Invoke(instanceToRunValidateOn, new object[] { licenseId }));
    }

    /// <summary>
    /// Validates the given license, registers it for current session and return it Id.
    /// </summary>
    /// <param name="licenseId">The license id</param>
    /// <returns>Id of just consumed license.</returns>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public string ConsumeLicense(string licenseId)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Gets the features consumed in current session.
    /// </summary>
    /// <param name="arasSessionId">The Aras session id.</param>
    /// <returns>list of features consumed by current session.</returns>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public IEnumerable<IFeature> GetConsumedFeatures(string arasSessionId)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Gets the feature tree.
    /// </summary>
    /// <returns>Feature tree.</returns>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public string GetFeatureTree()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Updates the feature tree.
    /// </summary>
    /// <param name="encryptedFeatureTree">The feature file.</param>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public void UpdateFeatureTree(string encryptedFeatureTree)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Imports the feature license.
    /// </summary>
    /// <param name="encryptedFeatureLicense">The encrypted feature license.</param>
    /// <exception cref="T:System.NotSupportedException"></exception>
    public void ImportFeatureLicense(string encryptedFeatureLicense)
    {
      throw new NotSupportedException();
    }

    public string GetServerInfo()
    {
      throw new NotSupportedException();
    }
  }
}
