/*
 * Supplies the number of hours between update checks, which defaults to 24. The interval can
 * instead come from a type named in the server config and loaded from an assembly in the host's
 * bin folder. The provider validates the framework license before it reads the config. The wrapper
 * then reads Interval from an instance of that type by reflection. Any missing name, type or
 * property, or a non-positive value, falls back to the default. This file also reads the RSA
 * public key used to verify signed update info from an embedded resource.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using Aras.Cryptography;
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    internal static class RsaParameters
    {
        public static RSAParameters GetArasPublic()
        {
            var xmlSerializer = new XmlSerializer(typeof(RSAParameters));
            // A missing resource gives a null stream, which is reported as InvalidDataException.
            // The stream must contain an XML-serialized RSAParameters.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Aras.Server.Core.VersionConfig.public_key"))
            {
                if (stream == null)
                    throw new InvalidDataException();

                using (var reader = XmlReader.Create(stream))
                {
                    return (RSAParameters)xmlSerializer.Deserialize(reader);
                }
            }
        }
    }

    public class UpdateCheckSettings
    {
        internal const int DefaultInterval = 24;

        public virtual int Interval { get { return DefaultInterval; } }
    }

    internal class UpdateCheckSettingsWrapper : UpdateCheckSettings
    {
        private readonly object _instance;

        private readonly System.Reflection.PropertyInfo _propertyGetInterval;

        public UpdateCheckSettingsWrapper(Type type)
        {
            // The type must have a public parameterless constructor; the instance is created once
            // and reused for every Interval read.
            _instance = type.GetConstructor(Type.EmptyTypes).Invoke(null);
            // This matches only a property named Interval whose type is int; any other case leaves
            // the field null.
            _propertyGetInterval = type.GetProperty("Interval", typeof(int));
        }

        public override int Interval
        {
            get
            {
                if (_propertyGetInterval == null)
                {
                    return UpdateCheckSettings.DefaultInterval;
                }

                var value = Conversions.ToInteger(_propertyGetInterval.GetValue(_instance, null));
                // Values of zero or below fall back to the default, so 0 or -5 give 24, while 12
                // gives 12.
                return value <= 0 ? UpdateCheckSettings.DefaultInterval : value;
            }
        }
    }

    internal class UpdateCheckSettingsProvider : IUpdateCheckSettingsProvider
    {
        private readonly IFrameworkLicense _frameworkLicenseValidator;
        private readonly IServerEnvironment _serverEnvironment;

        public UpdateCheckSettingsProvider(IFrameworkLicense frameworkLicenseValidator, IServerEnvironment serverEnvironment)
        {
            _frameworkLicenseValidator = frameworkLicenseValidator;
            _serverEnvironment = serverEnvironment;
        }

        public UpdateCheckSettings GetUpdateCheckSettings() {
            _frameworkLicenseValidator.Validate();
            var typeName = _serverEnvironment.ServerConfig.GetUpdateCheckConfig().IntervalConfig.TypeName;
            if (string.IsNullOrEmpty(typeName))
            {
                return new UpdateCheckSettings();
            }

            var type = CheckForType(typeName);
            return type != null
                ? new UpdateCheckSettingsWrapper(type)
                : new UpdateCheckSettings();
        }

        private Type CheckForType(string typeName) {
            // The name must split on commas and spaces into exactly two parts. For example,
            // "My.Settings, MyLib" loads bin/MyLib.dll and looks up type My.Settings. Any other
            // number of parts gives null and default settings.
            var settingsItems = typeName.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (settingsItems.Length != 2) {
                return null;
            }
            var libraryPath = _serverEnvironment.HostingMapPath(Path.Combine("bin", settingsItems[1] + ".dll"));
            try {
                // Only a missing file is caught here. If the assembly lacks the type, GetType
                // returns null, which also leads to default settings.
                var assembly = Assembly.LoadFrom(libraryPath);
                return assembly.GetType(settingsItems[0]);
            }
            catch (FileNotFoundException) {
                return null;
            }
        }
    }
}
