using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates
{
    public interface ICertificateStoreStatic
    {
        /// <summary>
        /// Name and location follow the framework X509Store enums.
        /// </summary>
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
        /// <summary>
        /// Exposed as a list so tests can supply certificates without a real store.
        /// </summary>
        List<ICertificate> Certificates { get; }
        string Location { get; }
        string Name { get; }
        /// <summary>
        /// Open and Close mirror the X509Store lifecycle, so Certificates should be read between
        /// these two calls.
        /// </summary>
        void Open(OpenFlags flags);
        void Close();
    }
}
