using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Peltalix.Desktop.Services;

/// <summary>
/// Finds the signing certificate for Egyptian electronic invoices in the Windows certificate
/// stores (a USB token shows its certificate in the current user's personal store once its
/// middleware is logged in) and reports whether its private key can be used.
/// </summary>
public static class EtaDocumentSigner
{
    private static readonly StoreLocation[] SearchLocations = [StoreLocation.CurrentUser, StoreLocation.LocalMachine];

    /// <summary>
    /// Shows the Windows certificate picker over the usable signing certificates whose issuer
    /// contains <paramref name="issuer"/> (all of them when it is blank). Returns null when none
    /// match or the user cancels.
    /// </summary>
    public static X509Certificate2? SelectSigningCertificateFromWindowsStore(string? issuer)
    {
        var candidates = FindSigningCertificates(issuer);
        if (candidates.Count == 0)
        {
            return null;
        }

        var collection = new X509Certificate2Collection(candidates.ToArray());
        var selected = X509Certificate2UI.SelectFromCollection(
            collection,
            "شهادة التوقيع",
            "اختر شهادة التوقيع الإلكتروني الخاصة بالفاتورة الإلكترونية المصرية",
            X509SelectionFlag.SingleSelection);

        return selected.Count > 0 ? selected[0] : null;
    }

    /// <summary>
    /// Picks without asking: among usable signing certificates whose issuer contains
    /// <paramref name="issuer"/> (any issuer when blank), those marked for non-repudiation come
    /// first, then the one valid the longest. Returns null when there is none.
    /// </summary>
    public static X509Certificate2? DiscoverSigningCertificate(string? issuer)
    {
        return FindSigningCertificates(issuer)
            .OrderByDescending(HasNonRepudiation)
            .ThenByDescending(certificate => certificate.NotAfter)
            .FirstOrDefault();
    }

    /// <summary>
    /// Multi-line description for the user. The private key line comes from a test CMS signature
    /// over a few bytes, which is how a token that is present but not logged in shows up; the
    /// token's middleware may ask for the PIN here.
    /// </summary>
    public static string DescribeCertificate(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        var builder = new StringBuilder();
        builder.AppendLine($"Subject: {certificate.Subject}");
        builder.AppendLine($"Issuer: {certificate.Issuer}");
        builder.AppendLine($"Serial Number: {certificate.SerialNumber}");
        builder.AppendLine($"Valid From: {certificate.NotBefore:yyyy-MM-dd}");
        builder.AppendLine($"Valid To: {certificate.NotAfter:yyyy-MM-dd}");
        builder.AppendLine($"Thumbprint: {certificate.Thumbprint}");
        builder.Append($"Private Key Access: {TestPrivateKeyAccess(certificate)}");
        return builder.ToString();
    }

    private static string TestPrivateKeyAccess(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            return "لا يوجد مفتاح خاص مرتبط بالشهادة";
        }

        try
        {
            var content = new ContentInfo(Encoding.UTF8.GetBytes("ETA"));
            var cms = new SignedCms(content, detached: true);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            cms.ComputeSignature(signer, silent: false);
            return "OK";
        }
        catch (Exception ex)
        {
            return "غير متاح - " + ex.Message;
        }
    }

    private static List<X509Certificate2> FindSigningCertificates(string? issuer)
    {
        var issuerFilter = issuer?.Trim() ?? string.Empty;
        var now = DateTime.Now;
        var result = new List<X509Certificate2>();
        var seenThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var location in SearchLocations)
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (var certificate in store.Certificates)
                {
                    var usable = certificate.HasPrivateKey
                                 && certificate.NotBefore <= now
                                 && certificate.NotAfter >= now
                                 && AllowsSigning(certificate)
                                 && (issuerFilter.Length == 0 || certificate.Issuer.Contains(issuerFilter, StringComparison.OrdinalIgnoreCase));

                    if (usable && seenThumbprints.Add(certificate.Thumbprint))
                    {
                        result.Add(certificate);
                    }
                    else
                    {
                        certificate.Dispose();
                    }
                }
            }
            catch (CryptographicException)
            {
                // A store that cannot be opened (for example the machine store without rights)
                // is skipped.
            }
        }

        return result;
    }

    /// <summary>
    /// A certificate without a key usage extension is not restricted, so it counts as allowed.
    /// </summary>
    private static bool AllowsSigning(X509Certificate2 certificate)
    {
        var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return keyUsage is null
               || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)
               || keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
    }

    private static bool HasNonRepudiation(X509Certificate2 certificate)
    {
        var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return keyUsage is not null && keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
    }
}
