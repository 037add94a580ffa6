/*
 * Finds a certificate in the certificate stores by thumbprint, common name or full subject name,
 * then picks one when several match. FindCertificate walks four key-set flag combinations and, for
 * each combination, three store locations. For each pair it calls FindInStore, which tries the
 * three kinds of match in turn and hands each candidate set to SelectBest. SelectBest applies date
 * and usage filters and uses Newest to break ties. The first certificate found ends the whole
 * search, and it is returned together with the location it came from.
 */
namespace TlsProxyTool;

using Rebex.Security.Certificates;
using Rebex.TlsProxy;
using System.Linq;
using System;

internal static class CertSelection
{
    public static (Certificate foundCertificate, CertificateStoreLocation storeWithCertificate) FindCertificate
        (CertificateStoreCache storeAccess, string identifier)
    {
        // All three locations are tried with one flag pair before the next pair starts, so a
        // strict match in LocalMachine beats a looser match in CurrentService. With (true, true),
        // SelectBest has no fallback tier, so the first pass accepts only a unique match or one
        // that is valid now and passes the usage check.
        foreach (var keySetOption in new[]{
            (includeEphemeralKeySets: true, includePersistKeySets: true),
            (includeEphemeralKeySets: true, includePersistKeySets: false),
            (includeEphemeralKeySets: false, includePersistKeySets: true),
            (includeEphemeralKeySets: false, includePersistKeySets: false)})
        {
            foreach (var location in new[] {
                (certSource: CertificateSourceKind.UserAndMachine, storeLocation: CertificateStoreLocation.CurrentService),
                (certSource: CertificateSourceKind.UserAndMachine, storeLocation: CertificateStoreLocation.CurrentUser),
                (certSource: CertificateSourceKind.UserAndMachine, storeLocation: CertificateStoreLocation.LocalMachine) })
            {
                Certificate found = FindInStore(storeAccess, location.certSource, location.storeLocation,
                    identifier, keySetOption.includeEphemeralKeySets, keySetOption.includePersistKeySets);
                if (found != null)
                    return (found, location.storeLocation);
            }
        }
        // The location 0 is a cast integer, not one of the listed locations, so callers have to
        // test the certificate for null rather than rely on the location.
        return (null, 0);
    }

    internal static Certificate FindInStore(CertificateStoreCache storeAccess, CertificateSourceKind source,
        CertificateStoreLocation storeLocation, string identifier, bool includeEphemeralKeySets, bool includePersistKeySets)
    {
        // Separators are removed so that a formatted thumbprint such as "AB:CD:..." of 20 byte
        // pairs collapses to 40 hex digits. A null identifier throws here.
        string normalizedThumbprint = identifier.Replace(" ", "").Replace("-", "").Replace(":", "").Replace(".", "");

        var certificates = storeAccess.GetCertificates(source, storeLocation);
        Certificate result = null;

        // A thumbprint is tried only when the stripped text is exactly 40 characters long, and it
        // is compared without regard to case. Other lengths go straight to the name matches.
        if (normalizedThumbprint.Length == 40)
        {
            var matching = certificates
                .Where(cert => string.Equals(cert.Thumbprint, normalizedThumbprint, StringComparison.OrdinalIgnoreCase));
            result = SelectBest(matching, includeEphemeralKeySets, includePersistKeySets);
        }

        // The name fallbacks compare against the unstripped identifier with case-sensitive ordinal
        // equality. A thumbprint that matches nothing can still match a name.
        if (result == null)
        {
            var matching = certificates.Where(cert => Array.Exists(cert.GetCommonNames(), name => string.Equals(name, identifier, StringComparison.Ordinal)));
            result = SelectBest(matching, includeEphemeralKeySets, includePersistKeySets);
        }
        if (result == null)
        {
            var matching = certificates.Where(cert => string.Equals(cert.GetSubjectName(), identifier, StringComparison.Ordinal));
            result = SelectBest(matching, includeEphemeralKeySets, includePersistKeySets);
        }
        if (result == null)
            return null;
        else
        {
            // Only the selected certificate is passed to ReleaseOwnership. Other certificates from
            // GetCertificates are left with storeAccess.
            storeAccess.ReleaseOwnership(result);
            return result;
        }
    }

    private static Certificate SelectBest(System.Collections.Generic.IEnumerable<Certificate> candidates, bool includeEphemeralKeySets, bool includePersistKeySets)
    {
        // Candidates is a lazy Where query, so it is enumerated again by each later filter. A
        // single match is returned without any date or usage check.
        int count = candidates.Count();
        switch (count)
        {
            case 0: return null;
            case 1: return candidates.First();
        }
        Certificate result = null;

        // This first tier needs a certificate that is valid at the local current time and whose
        // enhanced usage is null, contains "2.5.29.37.0", or contains "1.3.6.1.5.5.7.3.1".
        result = Newest(candidates.Where(cert =>
        {
            if (cert.GetEffectiveDate() > DateTime.Now || DateTime.Now > cert.GetExpirationDate())
                return false;
            string[] usages = cert.GetEnhancedUsage();
            if (usages == null || usages.Contains("2.5.29.37.0"))
                return true;
            else
                return usages.Contains("1.3.6.1.5.5.7.3.1");
        }));

        if (result != null)
            return result;

        // The flags choose which single fallback may run after the first tier fails. (false, true)
        // drops the usage check, (true, false) drops the date check, (false, false) takes any
        // candidate, and (true, true) has no fallback.
        if (!includeEphemeralKeySets && includePersistKeySets)
        {
            result = Newest(candidates.Where(cert =>
                cert.GetEffectiveDate() <= DateTime.Now
                && DateTime.Now <= cert.GetExpirationDate()));
            if (result != null)
                return result;
        }

        if (includeEphemeralKeySets && !includePersistKeySets)
        {
            result = Newest(candidates.Where(cert =>
            {
                string[] usages = cert.GetEnhancedUsage();
                if (usages == null || usages.Contains("2.5.29.37.0"))
                    return true;
                else
                    return usages.Contains("1.3.6.1.5.5.7.3.1");
            }));
            if (result != null)
                return result;
        }

        if (!includeEphemeralKeySets && !includePersistKeySets)
        {
            result = Newest(candidates);
            if (result != null)
                return result;
        }

        return null;
    }



    /// <summary>
    /// Picks the candidate with the latest effective date. On a tie the earlier one in enumeration
    /// order is kept, and an empty input gives null.
    /// </summary>
    private static Certificate Newest(System.Collections.Generic.IEnumerable<Certificate> candidates)
    {
        Certificate result = null;
        foreach (var cert in candidates)
        {
            if (result == null)
                result = cert;
            else if (cert.GetEffectiveDate() > result.GetEffectiveDate())
                result = cert;
        }
        return result;

    }
}
