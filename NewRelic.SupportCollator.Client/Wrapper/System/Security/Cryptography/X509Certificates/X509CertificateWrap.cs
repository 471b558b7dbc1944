/*
 * Puts X.509 certificate stores behind interfaces. A factory makes a store for a given name and
 * location, and the caller opens it, reads its certificates as wrappers, then closes it.
 * Certificate exposes only the subject, validity dates and friendly name, and compares by
 * thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates
{
    public interface ICertificateStoreStatic
    {
        ICertificateStore CreateCertificateStore(StoreName name, StoreLocation location);
    }

    public interface ICertificate
    {
        string Subject { get; }
        DateTime NotAfter { get; }
        DateTime NotBefore { get; }
        string FriendlyName { get; }
    }

    public interface ICertificateStore
    {
        List<ICertificate> Certificates { get; }
        string Location { get; }
        string Name { get; }
        void Open(OpenFlags flags);
        void Close();
    }

    public class CertificateStoreStatic : ICertificateStoreStatic
    {
        public ICertificateStore CreateCertificateStore(StoreName name, StoreLocation location)
        {
            // The store is returned unopened, so callers call Open before reading Certificates and
            // Close afterwards.
            return new CertificateStore(new X509Store(name, location));
        }
    }

    public class CertificateStore : ICertificateStore
    {
        private readonly X509Store _store;

        public CertificateStore(X509Store store)
        {
            _store = store;
        }

        /// <summary>
        /// Each read builds a new list of new wrappers from the store's current contents. Because
        /// Certificate compares by thumbprint, wrappers from separate reads still match in Equals
        /// and in hash lookups.
        /// </summary>
        public List<ICertificate> Certificates { get { return _store.Certificates.Cast<X509Certificate2>().Select(certificate => (ICertificate)new Certificate(certificate)).ToList(); } }
        /// <summary>
        /// This is the enum name, for example "LocalMachine" or "CurrentUser".
        /// </summary>
        public string Location { get { return _store.Location.ToString(); } }
        public string Name { get { return _store.Name; } }
        public void Open(OpenFlags flags) { _store.Open(flags); }
        public void Close() { _store.Close(); }
    }

    /// <summary>
    /// Two wrappers of the same certificate are equal, so a certificate found again in a later
    /// store is recognised as the one already recorded.
    /// </summary>
    public class Certificate : ICertificate
    {
        private readonly X509Certificate2 _certificate;

        public Certificate(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public string Subject { get { return _certificate.Subject; } }
        public DateTime NotAfter { get { return _certificate.NotAfter; } }
        public DateTime NotBefore { get { return _certificate.NotBefore; } }
        public string FriendlyName { get { return _certificate.FriendlyName; } }

        public override bool Equals(object obj)
        {
            var other = obj as Certificate;
            // Only another Certificate wrapper can be equal. Null or any other ICertificate
            // implementation gives false.
            return other != null && other._certificate.Thumbprint == _certificate.Thumbprint;
        }

        public override int GetHashCode()
        {
            // This hashes the same thumbprint that Equals compares, so equal wrappers land in the
            // same bucket and HashSet or Dictionary lookups find them.
            return _certificate.Thumbprint.GetHashCode();
        }
    }
}
