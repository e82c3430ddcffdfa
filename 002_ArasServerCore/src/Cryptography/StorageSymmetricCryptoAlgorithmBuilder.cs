/*
 * Builds a symmetric algorithm whose key and IV are shared through a distributed synchronizer.
 * Build must run before GetAlgorithm. Under a lock it acquires any stored key and IV text, then
 * either rebuilds the algorithm from that text or creates a new one. It then writes the current
 * pair back through Release. The pair travels as ASCII XML for a Tuple of two byte arrays, handled
 * by a shared DataContractSerializer. Each direction has a hand-written XML fallback for when the
 * serializer throws ArgumentException. Dispose disposes the algorithm that GetAlgorithm hands out.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Aras.Common;
using Aras.Cryptography;

namespace Aras.Server.Core.Cryptography
{
    internal class StorageSymmetricCryptoAlgorithmBuilder : ICryptoAlgorithmBuilder, IDisposable
    {
        /// <summary>
        /// One serializer for the Tuple type serves every instance, for writing and for reading.
        /// </summary>
        private static readonly DataContractSerializer Serializer = new(typeof(Tuple<byte[], byte[]>));

        private readonly IDistributedSynchronizerFactory _distributedSyncFactory;

        protected SymmetricAlgorithm CryptoAlgorithm
        {
            get;
            set;
        }

        public StorageSymmetricCryptoAlgorithmBuilder(IDistributedSynchronizerFactory distributedSyncFactory)
        {
            _distributedSyncFactory = distributedSyncFactory;
        }

        public void Build()
        {
            var action = AtomicAction.CreatePrivateKey;
            var distributedSynchronizer = _distributedSyncFactory.GetSynchronizer();
            ICryptoAlgorithmProvider tripleDesCryptoAlgorithmProvider = new CryptoAlgorithmProvider();

            lock (distributedSynchronizer.GetLockObject(action))
            {
                // Null means no pair is stored yet, so the provider creates the algorithm in the
                // else branch.
                var keyIVPair = distributedSynchronizer.Acquire(action);
                if (keyIVPair != null)
                {
                    CryptoAlgorithm = SetKeyIVPairToProvider(keyIVPair.ToString(), tripleDesCryptoAlgorithmProvider);
                }
                else
                {
                    CryptoAlgorithm = tripleDesCryptoAlgorithmProvider.CreateSymmetricAlgorithm();
                }

                // Release runs after both branches, so a newly created pair is stored for later
                // Build calls and a loaded pair is written back.
                var curKey = GetKeyIVPairFromProvider();
                distributedSynchronizer.Release(action, curKey);
            }
        }

        public SymmetricAlgorithm GetAlgorithm()
        {
            if (CryptoAlgorithm == null)
            {
                // Build has not run yet, so there is no algorithm to return.
                throw new InvalidOperationException("Object hasn't built yet.");
            }

            return CryptoAlgorithm;
        }

        public void Dispose()
        {
            // The null check lets Dispose run before Build without throwing. After Dispose, the
            // instance GetAlgorithm returned is disposed as well.
            CryptoAlgorithm?.Dispose();
        }

        private string GetKeyIVPairFromProvider()
        {
            string keyIV;
            using (var memoryStream = new MemoryStream())
            {
                try
                {
                    Serializer.WriteObject(memoryStream, new Tuple<byte[], byte[]>(CryptoAlgorithm.Key, CryptoAlgorithm.IV));
                }
                catch (ArgumentException)
                {
                    // When the serializer throws ArgumentException, the layout is written by hand
                    // instead: a root element with two base64 children, key first and IV second.
                    // SetKeyIVPairToProvider's fallback reads this layout back.
                    string xmlFormat = @"<TupleOfbase64Binarybase64Binary xmlns=""http://schemas.datacontract.org/2004/07/System"" xmlns:i=""http://www.w3.org/2001/XMLSchema-instance""><m_Item1>{0}</m_Item1><m_Item2>{1}</m_Item2></TupleOfbase64Binarybase64Binary>";
                    byte[] bytes = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, xmlFormat, Convert.ToBase64String(CryptoAlgorithm.Key), Convert.ToBase64String(CryptoAlgorithm.IV)));
                    memoryStream.Write(bytes, 0, bytes.Length);
                }

                memoryStream.Seek(0, SeekOrigin.Begin);
                // ToArray copies the whole buffer regardless of position. The text is decoded as
                // ASCII to match the ASCII encoding SetKeyIVPairToProvider uses to turn it back
                // into bytes.
                keyIV = Encoding.ASCII.GetString(memoryStream.ToArray());
            }

            return keyIV;
        }

        private static SymmetricAlgorithm SetKeyIVPairToProvider(string privateKeyIV, ICryptoAlgorithmProvider cryptoAlgorithmProvider)
        {
            using (var memoryStream = new MemoryStream(Encoding.ASCII.GetBytes(privateKeyIV)))
            {
                try
                {
                    var data = (Tuple<byte[], byte[]>)Serializer.ReadObject(memoryStream);
                    return cryptoAlgorithmProvider.CreateSymmetricAlgorithm(data.Item1, data.Item2);
                }
                catch (ArgumentException)
                {
                    // Only ArgumentException leads here, and any other exception propagates. The
                    // stream is rewound because ReadObject has already read from it.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var xmlReader = XmlReader.Create(memoryStream))
                    {
                        var xPathDocument = new System.Xml.XPath.XPathDocument(xmlReader);
                        var nav = xPathDocument.CreateNavigator();
                        // Moves from the document root to the root element, whose element children
                        // hold the base64 values.
                        nav.MoveToFirstChild();
                        var iter = nav.SelectChildren(System.Xml.XPath.XPathNodeType.Element);
                        bool b = true;
                        byte[] key = null;
                        byte[] IV = null;
                        while (iter.MoveNext())
                        {
                            var value = Convert.FromBase64String(iter.Current.Value);
                            // The first child becomes the key and every later child overwrites the
                            // IV. Children A, B and C give key A and IV C; a single child leaves
                            // the IV null.
                            if (b)
                            {
                                key = value;
                                b = false;
                            }
                            else
                            {
                                IV = value;
                            }
                        }

                        return cryptoAlgorithmProvider.CreateSymmetricAlgorithm(key, IV);
                    }
                }
            }
        }
    }
}
