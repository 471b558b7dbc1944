/*
 * Reports which certificates in a set of stores have a subject containing one of two fixed
 * certificate authority names. GetCertificatesContainingSubject opens each store read-only and
 * collects the matching certificates. It keys each one by the certificate, with the store's
 * location and name as the value, and then closes the store. ToString runs that search once per
 * name and formats the two result sets into a text section. The stores are supplied by the caller
 * and are only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NewRelic.SupportCollator.Client.Wrapper.System.Security.Cryptography.X509Certificates;

namespace NewRelic.SupportCollator.Client
{
    public class CertificateInfo
    {
        /// <summary>
        /// The two subject strings are matched as substrings, so a certificate whose subject merely
        /// includes one of them also counts.
        /// </summary>
        private const string EQUIFAX_CERTIFICATE = "Equifax Secure Certificate Authority";
        private const string GEOTRUST_CERTIFICATE = "GeoTrust Global CA";

        /// <summary>
        /// Stores are walked in the order this sequence gives them. That order decides which
        /// location is recorded for a certificate found in more than one store.
        /// </summary>
        private readonly IEnumerable<ICertificateStore> _certificateStoreList;

        public CertificateInfo(IEnumerable<ICertificateStore> certificateStoreList)
        {
            _certificateStoreList = certificateStoreList;
        }

        /// <summary>
        /// Search for certificates by their subject.  Duplicates are removed.  Only the first file location where a certificate was found will be stored.
        /// </summary>
        /// <param name="subject">Full or partial subject to search for</param>
        /// <returns>Certificates matching the supplied subject</returns>
        public Dictionary<ICertificate, Tuple<string, string>> GetCertificatesContainingSubject(string subject)
        {
            // The value is a pair of store location and store name; ToString prints Item1 and
            // Item2 joined as Location\Name.
            var certificatesThatContainTheSubject = new Dictionary<ICertificate, Tuple<string, string>>();

            foreach (var store in _certificateStoreList)
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (var certificate in store.Certificates)
                {
                    // string.Contains is ordinal and case-sensitive, and an empty subject matches
                    // every certificate. The ContainsKey test uses ICertificate's key equality and
                    // keeps the first store a certificate was seen in. For example, a certificate
                    // found in two stores keeps only the first store's location and name.
                    if (certificate.Subject.Contains(subject) && !certificatesThatContainTheSubject.ContainsKey(certificate))
                    {
                        certificatesThatContainTheSubject.Add(certificate, new Tuple<string, string>(store.Location, store.Name));
                    }
                }

                // Each store is closed before the next one is opened, so only one store is open at
                // a time.
                store.Close();
            }

            return certificatesThatContainTheSubject;
        }

        public override string ToString()
        {
            var returnValue = new StringBuilder();

            returnValue.AppendLine();

            // Each search reopens every store, so one ToString call reads all the stores twice.
            var equifaxCerts = GetCertificatesContainingSubject(EQUIFAX_CERTIFICATE);
            var geoTrustCerts = GetCertificatesContainingSubject(GEOTRUST_CERTIFICATE);

            // There are three outcomes. If neither name is found, the section is the single
            // missing-certificates line. Otherwise each name gets either its certificate list or
            // its own not-loaded line.
            if (equifaxCerts.Any() || geoTrustCerts.Any())
            {
                returnValue.AppendLine("----SSL is enabled. Verifying proper certificates loaded----");
                returnValue.AppendLine();

                if (equifaxCerts.Any())
                {
                    returnValue.AppendLine("--Certificates loaded for Equifax Secure Certificate Authority--");
                    returnValue.AppendLine();
                    returnValue.AppendLine();

                    foreach (var equifaxCertAndInfo in equifaxCerts)
                    {
                        returnValue.AppendLine("Location\\Name\t: " + equifaxCertAndInfo.Value.Item1 + "\\" + equifaxCertAndInfo.Value.Item2);
                        returnValue.AppendLine("NotAfter\t\t: " + equifaxCertAndInfo.Key.NotAfter);
                        returnValue.AppendLine("NotBefore\t\t: " + equifaxCertAndInfo.Key.NotBefore);
                        returnValue.AppendLine("FriendlyName\t: " + equifaxCertAndInfo.Key.FriendlyName);
                        returnValue.AppendLine("Subject\t\t\t: " + equifaxCertAndInfo.Key.Subject);
                        returnValue.AppendLine();
                    }
                }
                else
                {
                    returnValue.AppendLine("!!! Certificates not loaded for Equifax Secure Certificate Authority !!!");
                    returnValue.AppendLine();
                }

                if (geoTrustCerts.Any())
                {
                    returnValue.AppendLine();
                    returnValue.AppendLine("--Certificates loaded for GeoTrust Global CA--");
                    returnValue.AppendLine();
                    returnValue.AppendLine();

                    foreach (var geoTrustCertAndInfo in geoTrustCerts)
                    {
                        returnValue.AppendLine("Location\\Name\t: " + geoTrustCertAndInfo.Value.Item1 + "\\" + geoTrustCertAndInfo.Value.Item2);
                        returnValue.AppendLine("NotAfter\t\t: " + geoTrustCertAndInfo.Key.NotAfter);
                        returnValue.AppendLine("NotBefore\t\t: " + geoTrustCertAndInfo.Key.NotBefore);
                        returnValue.AppendLine("FriendlyName\t: " + geoTrustCertAndInfo.Key.FriendlyName);
                        returnValue.AppendLine("Subject\t\t\t: " + geoTrustCertAndInfo.Key.Subject);
                        returnValue.AppendLine();
                    }
                }
                else
                {
                    returnValue.AppendLine("!!! Certificates not loaded for GeoTrust Global CA !!!");
                    returnValue.AppendLine();
                }
            }
            else
            {
                returnValue.AppendLine("!!! Missing necessary certificates. SSL handshake will fail !!!");
                returnValue.AppendLine();
            }

            return returnValue.ToString();
        }
    }
}
