/*
 * Evaluates the access-policy environment attributes for the current user and serializes the
 * results to an XML string. EvaluateEnvironmentAttributes reads attribute definitions from the
 * permissions cache, runs them through the evaluator and stores the results.
 * SerializeEvaluatedEnvironmentAttributes turns the stored results into an EnvAttrs document and
 * caches that text. The cache is cleared whenever a new evaluation is stored, so evaluation should
 * run before serialization. Without an evaluation, serialization writes an empty EnvAttrs element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory;

internal sealed class EnvironmentAttributeContextController : IEnvironmentAttributeModuleInternal
{
    private readonly ICachePermissions _permissionsCache;
    private readonly IEnvironmentAttributeEvaluator _environmentAttributeEvaluator;
    private IReadOnlyCollection<EvaluatedEnvironmentAttribute> _evaluatedEnvironmentAttributes;
    private readonly ISecurityPermissions _secPermissions;
    private string _serializedEvaluatedEnvironmentAttributes;

    public EnvironmentAttributeContextController(ICachePermissions permissionsCache, ISecurityPermissions securityPermissions, IEnvironmentAttributeEvaluator evaluator)
    {
        _permissionsCache = permissionsCache;
        _secPermissions = securityPermissions;
        _environmentAttributeEvaluator = evaluator;
        // Starting from an empty array means serialization works even when no evaluation has been
        // stored.
        _evaluatedEnvironmentAttributes = Array.Empty<EvaluatedEnvironmentAttribute>();
    }

    public void EvaluateEnvironmentAttributes()
    {
        // Users with the root identity skip evaluation entirely and keep whatever results are
        // already stored.
        if (_secPermissions.UserHasRootIdentity())
        {
            return;
        }

        var accessEnvironmentAttributes = GetEnvironmentAttributes();

        // When the policies define no environment attributes, the previous results and the cached
        // text are both left unchanged.
        if (!accessEnvironmentAttributes.Any())
        {
            return;
        }

        _evaluatedEnvironmentAttributes = EvaluateEnvironmentAttributes(accessEnvironmentAttributes);
        // Clearing the cache forces the next serialization to reflect the new results.
        _serializedEvaluatedEnvironmentAttributes = null;
    }

    public string SerializeEvaluatedEnvironmentAttributes()
    {
        // The cache is rebuilt whenever it is null or empty, so an empty result string is never
        // reused.
        if (string.IsNullOrEmpty(_serializedEvaluatedEnvironmentAttributes))
        {
            var evaluatedEnvironmentAttributeCollection = new EvaluatedEnvironmentAttributeCollection(_evaluatedEnvironmentAttributes.ToList());
            var sb = new System.Text.StringBuilder();

            using (var writer = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                var settings = new XmlWriterSettings
                {
                    CheckCharacters = true,
                    CloseOutput = false
                };

                // The XmlWriter is disposed, and therefore flushed, at the end of the enclosing
                // block, before the builder is read.
                using var xmlWriter = XmlWriter.Create(writer, settings);
                evaluatedEnvironmentAttributeCollection.WriteXml(xmlWriter);
            }

            _serializedEvaluatedEnvironmentAttributes = sb.ToString();
        }

        return _serializedEvaluatedEnvironmentAttributes;
    }

    private IReadOnlyCollection<EnvironmentAttributeInfo> GetEnvironmentAttributes()
    {
        return _permissionsCache.GetPolicyAccessEnvironmentAttributes();
    }

    private IReadOnlyCollection<EvaluatedEnvironmentAttribute> EvaluateEnvironmentAttributes(IEnumerable<EnvironmentAttributeInfo> attributes)
    {
        return _environmentAttributeEvaluator.Execute(attributes);
    }
}
