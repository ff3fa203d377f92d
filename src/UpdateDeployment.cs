/*
 * Where the launcher's self-update comes from and what it trusts: the update origin the manifest
 * and release files are fetched from, the folder the checker, downloader and installer keep their
 * files in, the manual download page, and the public keys a manifest envelope may be signed with.
 * Current is the shipped deployment, unless settings point it at a stand-in on this machine; tests
 * build their own pointed at a loopback stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SelreRa
{
    public sealed class UpdateDeployment
    {
        /// <summary>
        /// The release signing key is given by its public half only (RSA, XML form); the private
        /// half stays with whoever publishes releases.
        /// </summary>
        public static readonly UpdateDeployment Current = Configured(new UpdateDeployment(new Uri("https://update.launcher.example/launcher/"),
            Path.Combine(Preferences.DataDirectory, "update"), "https://launcher-site.example/download",
            new Dictionary<string, string> { { "release", "<RSAKeyValue><Modulus>jUnuSUnoQE2txVIeatbNBEfWpVSqS7hu7KatpVD6nbjnC/w/LQb6W3adPsdOSv507P77ha8xP1HOtgYj9G8PyCxNzCpr+TgrNXAr0OuJ9jxQMjMgVCnkyt4fygw0JzrPbuRJXz3TiS8juln7QvkSZatZn6E+3ieCY0o7xPDa07IYmWaxMrSPaTEP/SHHzkiUJN2iNt12VdxOV8onFj6biGJW1J+OmXdWpnLTalaaNM9oirgf9uU00He9ZMSeYEbZRYQ5lik1I5hGH1chVzo7OP2oMbcuNv6ZYrQcd7smECEAyqwUZAWF22JapIoz/URDs1AgRBeNgwtriqMcOoCNDQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" } }));
        /// <summary>
        /// The SELRERA_UPDATE_ORIGIN setting points the self-update at a server on this machine
        /// (plain http on loopback, such as the stand-in), and only together with it is
        /// SELRERA_UPDATE_KEY, "&lt;key id&gt;:&lt;RSA public key XML&gt;" as the stand-in prints it, trusted
        /// besides the release key; without the setting the shipped deployment is used.
        /// </summary>
        static UpdateDeployment Configured(UpdateDeployment shipped)
        {
            string key = Environment.GetEnvironmentVariable("SELRERA_UPDATE_KEY");
            if (Environment.GetEnvironmentVariable("SELRERA_UPDATE_ORIGIN") == null) return shipped;
            Uri address = Program.Setting("SELRERA_UPDATE_ORIGIN", shipped.Origin.AbsoluteUri);
            if (key != null && key.IndexOf(':') > 0) shipped.TrustedKeys[key.Substring(0, key.IndexOf(':'))] = key.Substring(key.IndexOf(':') + 1);
            return new UpdateDeployment(address, shipped.DataDirectory, shipped.ManualUrl, shipped.TrustedKeys);
        }
        public readonly Uri Origin;
        public readonly string DataDirectory, ManualUrl;
        /// <summary>Key id, as the envelope names it, to the RSA public key in XML form.</summary>
        public readonly IDictionary<string, string> TrustedKeys;
        public UpdateDeployment(Uri origin, string dataDirectory, string manualUrl, IDictionary<string, string> trustedKeys) { Origin = origin; DataDirectory = dataDirectory; ManualUrl = manualUrl; TrustedKeys = trustedKeys; }
        public Uri ManifestUri { get { return new Uri(Origin, "manifest"); } }
        /// <summary>
        /// A release URL is either absolute or relative to the origin: "files/1.2.0.0.exe" under
        /// https://update.launcher.example/launcher/ gives .../launcher/files/1.2.0.0.exe.
        /// </summary>
        public Uri DownloadUri(string url) { return new Uri(Origin, url); }
    }
}
