using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace MeltaVel.Core.Certs;

/// <summary>
/// Installs and loads certificates embedded in this assembly, always in the current user's stores.
/// </summary>
public static class CertificatesHelper
{
    public static void InstallRootCertificate()
    {
        // root CA certificate -- CERT DE L'AC RACINE MELTAVEL
        string resourcePath = $"MeltaVel.Core.Certs.MELTAVEL_ROOT_CA.pfx";
        // The thumbprint must match the embedded PFX; if it differs, the existence check never
        // succeeds and the add runs on every call.
        string thumbPrint = "6fc4699b6b04ae2f2d859a77badf25aa451a6e40";
        InstallCertificate(resourcePath, thumbPrint, "<ROOT_CA_PFX_PASSWORD>");


        // wildcard server certificate -- CERT DE GESTION DES CONNEXIONS SÉCURISÉES
        resourcePath = $"MeltaVel.Core.Certs.wildcard.belnebex.com.pfx";
        thumbPrint = "e07aec0a0b77470c0fe1b5a15ffc1e49c152614e";
        // The server certificate goes to the personal store rather than Root, so it is used for
        // TLS and not trusted as an authority.
        InstallCertificate(resourcePath, thumbPrint, "", StoreName.My);
    }

    /// <summary>
    /// Install the cert to the "Trusted Root" store. This gives the browser the right to trust the self-signed certificate.
    /// </summary>
    /// <param name="resourceName">The embedded resource name of the certificate</param>
    /// <param name="thumbprint">The thumbprint of the certificate</param>
    /// <param name="password">The password of the PFX</param>
    /// <param name="storeName">The target store of the current user</param>
    private static void InstallCertificate(string resourceName, string thumbprint, string password, StoreName storeName = StoreName.Root)
    {
        
        var assembly = Assembly.GetExecutingAssembly();

        // Vérifier si la resource existe
        var resourceInfo = assembly.GetManifestResourceInfo(resourceName);

        // Skips silently when the resource name is unknown or the thumbprint is already in the
        // target store, so calling this repeatedly adds nothing twice.
        if (resourceInfo != null && !CertificatExiste(thumbprint, storeName))
        {
            // Charger la resource dans un Stream
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A single Read may return fewer bytes than asked; the buffer is sized from the
                // stream length and the count returned is not checked.
                byte[] certData = new byte[stream.Length];
                stream.Read(certData, 0, certData.Length);
                X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(certData, password);

                // Installer le certificat dans le magasin de l'utilisateur courant (HKCU)
                X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
                // ReadWrite is needed to add; the store is closed right after, and the certificate
                // object is not disposed.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
            }
        }
    }

    /// <summary>
    /// Matches by thumbprint only, including certificates that are expired or invalid, because the
    /// validOnly argument is false.
    /// </summary>
    public static bool CertificatExiste(string thumbprint, StoreName storeName)
    {
        X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        // Rechercher le certificat dans le magasin
        var certificats = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

        store.Close();

        return certificats.Count > 0;
    }


    /// <summary>
    /// Charge un certificat à partir d'une ressource intégrée.
    /// </summary>
    /// <param name="resourceName">Le nom complet de la ressource intégrée (par exemple MeltaVel.Agent.Certs.MeltaVel-ROOT-CA.crt).</param>
    /// <param name="password">Mot de passe du PFX à extraire</param>
    /// <returns>Le certificat chargé en tant que X509Certificate2.</returns>
    public static X509Certificate2 LoadCertificateFromEmbeddedResource(string resourceName, string password)
    {
        // Obtenir l'assembly en cours
        var assembly = Assembly.GetExecutingAssembly();

        // Charger la ressource (certificat) dans un Stream
        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
        {
            // Unlike InstallCertificate, a missing resource throws here instead of being skipped.
            if (stream == null)
            {
                throw new InvalidOperationException("Resource not found.");
            }

            // Lire le contenu du Stream dans un tableau d'octets
            byte[] certData = new byte[stream.Length];
            stream.Read(certData, 0, certData.Length);

            // Charger le certificat à partir du tableau d'octets
            return new X509Certificate2(certData, password, X509KeyStorageFlags.Exportable);
        }
    }



}
