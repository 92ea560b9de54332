// Stand-in for the OPC UA .NET SDK (Opc.Ua: application configuration): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Opc.Ua
{
    public enum ApplicationType
    {
        /// <summary>
        /// Only Server is defined here, whereas the SDK's ApplicationType also has Client,
        /// ClientAndServer and DiscoveryServer.
        /// </summary>
        Server = 0
    }

    public enum UserTokenType
    {
        Anonymous = 0,
        UserName = 1,
        Certificate = 2,
        IssuedToken = 3
    }

    /// <summary>
    /// The application's configuration, read from the stand-in's XML file:
    /// <code>
    /// &lt;ApplicationConfiguration xmlns="urn:opcua-standin:configuration"&gt;
    ///   &lt;ApplicationName&gt;…&lt;/ApplicationName&gt; &lt;ApplicationUri&gt;…&lt;/ApplicationUri&gt;
    ///   &lt;ServerConfiguration&gt;
    ///     &lt;UserTokenPolicies&gt;&lt;UserTokenPolicy&gt;&lt;TokenType&gt;UserName&lt;/TokenType&gt;&lt;PolicyId&gt;…&lt;/PolicyId&gt;&lt;/UserTokenPolicy&gt;…&lt;/UserTokenPolicies&gt;
    ///     &lt;MaxNotificationQueueSize&gt;100&lt;/MaxNotificationQueueSize&gt;
    ///     &lt;AvailableSamplingRates&gt;&lt;SamplingRateGroup&gt;&lt;Start&gt;100&lt;/Start&gt;&lt;Increment&gt;100&lt;/Increment&gt;&lt;Count&gt;10&lt;/Count&gt;&lt;/SamplingRateGroup&gt;…&lt;/AvailableSamplingRates&gt;
    ///   &lt;/ServerConfiguration&gt;
    ///   &lt;Extensions&gt; any elements, read by ParseExtension with the DataContractSerializer &lt;/Extensions&gt;
    /// &lt;/ApplicationConfiguration&gt;
    /// </code>
    /// Elements of the configuration itself are matched by local name; extensions by name and namespace.
    /// </summary>
    public class ApplicationConfiguration
    {
        /// <summary>The namespace of the file's own elements and of the data contracts of the configuration types.</summary>
        public const string Namespace = "urn:opcua-standin:configuration";

        private readonly List<XmlElement> m_extensions = new List<XmlElement>();

        public string ApplicationName { get; internal set; }
        public string ApplicationUri { get; internal set; }
        public ServerConfiguration ServerConfiguration { get; internal set; }

        /// <summary>The extension of type T: the element named by T's data contract, or null.</summary>
        public T ParseExtension<T>()
        {
            DataContractAttribute contract = typeof(T).GetCustomAttribute<DataContractAttribute>();
            string name = (contract != null && !String.IsNullOrEmpty(contract.Name)) ? contract.Name : typeof(T).Name;
            string ns = (contract != null && contract.Namespace != null) ? contract.Namespace : "http://schemas.datacontract.org/2004/07/" + typeof(T).Namespace;
            return ParseExtension<T>(new XmlQualifiedName(name, ns));
        }

        /// <summary>The extension element with that name deserialised as T, or null when there is none or it does not parse.</summary>
        public T ParseExtension<T>(XmlQualifiedName elementName)
        {
            if (elementName == null || elementName.IsEmpty)
            {
                return ParseExtension<T>();
            }

            XmlElement element = m_extensions.FirstOrDefault(e => e.LocalName == elementName.Name && e.NamespaceURI == elementName.Namespace);
            if (element == null)
            {
                return default(T);
            }

            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T), elementName.Name, elementName.Namespace);
                using (XmlNodeReader reader = new XmlNodeReader(element))
                {
                    return (T)serializer.ReadObject(reader);
                }
            }
            catch (Exception e)
            {
                Utils.Trace(Utils.TraceMasks.Error, "Could not parse the configuration extension {0}: {1}", elementName, e.Message);
                return default(T);
            }
        }

        /// <summary>Reads a configuration file (format above).</summary>
        internal static ApplicationConfiguration Load(string filePath)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(filePath);

            XmlElement root = document.DocumentElement;
            // The root is matched by local name in any namespace, and this stub's own format is
            // read element by element. The SDK instead deserialises the file as a data contract in
            // its own configuration namespace.
            if (root == null || root.LocalName != "ApplicationConfiguration")
            {
                throw new ServiceResultException(StatusCodes.BadConfigurationError);
            }

            ApplicationConfiguration configuration = new ApplicationConfiguration();
            configuration.ApplicationName = Text(root, "ApplicationName");
            configuration.ApplicationUri = Text(root, "ApplicationUri");

            if (String.IsNullOrEmpty(configuration.ApplicationName))
            {
                configuration.ApplicationName = Path.GetFileNameWithoutExtension(filePath);
            }

            if (String.IsNullOrEmpty(configuration.ApplicationUri))
            {
                configuration.ApplicationUri = "urn:" + Environment.MachineName + ":" + configuration.ApplicationName;
            }

            XmlElement server = Child(root, "ServerConfiguration");
            configuration.ServerConfiguration = server == null ? null : ServerConfiguration.Load(server);

            XmlElement extensions = Child(root, "Extensions");
            if (extensions != null)
            {
                configuration.m_extensions.AddRange(extensions.ChildNodes.OfType<XmlElement>());
            }

            return configuration;
        }

        internal static XmlElement Child(XmlElement parent, string localName)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }

        internal static string Text(XmlElement parent, string localName)
        {
            XmlElement child = Child(parent, localName);
            return child == null ? null : child.InnerText.Trim();
        }
    }

    /// <summary>The server part of the configuration.</summary>
    public class ServerConfiguration
    {
        public ServerConfiguration()
        {
            UserTokenPolicies = new List<UserTokenPolicy>();
            MaxNotificationQueueSize = 100;
            AvailableSamplingRates = new SamplingRates();
        }

        public List<UserTokenPolicy> UserTokenPolicies { get; private set; }
        public int MaxNotificationQueueSize { get; internal set; }
        public SamplingRates AvailableSamplingRates { get; private set; }

        internal static ServerConfiguration Load(XmlElement element)
        {
            ServerConfiguration result = new ServerConfiguration();

            XmlElement policies = ApplicationConfiguration.Child(element, "UserTokenPolicies");
            if (policies != null)
            {
                foreach (XmlElement policy in policies.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "UserTokenPolicy"))
                {
                    string tokenType = ApplicationConfiguration.Text(policy, "TokenType") ?? "Anonymous";
                    result.UserTokenPolicies.Add(new UserTokenPolicy(
                        (UserTokenType)Enum.Parse(typeof(UserTokenType), tokenType, true),
                        ApplicationConfiguration.Text(policy, "PolicyId")));
                }
            }

            string queueSize = ApplicationConfiguration.Text(element, "MaxNotificationQueueSize");
            if (queueSize != null)
            {
                result.MaxNotificationQueueSize = Int32.Parse(queueSize, CultureInfo.InvariantCulture);
            }

            XmlElement rates = ApplicationConfiguration.Child(element, "AvailableSamplingRates");
            if (rates != null)
            {
                foreach (XmlElement group in rates.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "SamplingRateGroup"))
                {
                    double start = Double.Parse(ApplicationConfiguration.Text(group, "Start") ?? "0", CultureInfo.InvariantCulture);
                    double increment = Double.Parse(ApplicationConfiguration.Text(group, "Increment") ?? "0", CultureInfo.InvariantCulture);
                    int count = Int32.Parse(ApplicationConfiguration.Text(group, "Count") ?? "1", CultureInfo.InvariantCulture);
                    for (int ii = 0; ii < Math.Max(count, 1); ii++)
                    {
                        result.AvailableSamplingRates.Add(start + ii * increment);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>The sampling intervals (ms) the server offers, in ascending order.</summary>
    public class SamplingRates
    {
        private readonly List<double> m_rates = new List<double>();

        public IList<double> Rates { get { return m_rates.AsReadOnly(); } }

        internal void Add(double rate)
        {
            if (rate > 0 && !m_rates.Contains(rate))
            {
                m_rates.Add(rate);
                m_rates.Sort();
            }
        }

        /// <summary>The smallest offered rate not below the requested one; the largest when all are below; the request when none are offered.</summary>
        internal double Revise(double requested)
        {
            if (m_rates.Count == 0)
            {
                return requested;
            }

            foreach (double rate in m_rates)
            {
                if (rate >= requested)
                {
                    return rate;
                }
            }

            return m_rates[m_rates.Count - 1];
        }
    }

    /// <summary>A kind of user token the server accepts.</summary>
    public class UserTokenPolicy
    {
        /// <summary>
        /// Only a token type and a policy id are kept. The SDK's UserTokenPolicy also carries
        /// SecurityPolicyUri, IssuedTokenType and IssuerEndpointUrl, and has settable properties.
        /// </summary>
        public UserTokenPolicy(UserTokenType tokenType, string policyId)
        {
            TokenType = tokenType;
            PolicyId = policyId;
        }

        public string PolicyId { get; private set; }
        public UserTokenType TokenType { get; private set; }
    }

    /// <summary>The build information the server reports.</summary>
    public class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    /// <summary>
    /// Names a certificate: in a directory of certificate files (StoreType "Directory", StorePath the folder)
    /// or in an X509 store (StorePath "CurrentUser\My", "LocalMachine\TrustedPeople", …), by subject or thumbprint.
    /// </summary>
    [DataContract(Namespace = ApplicationConfiguration.Namespace)]
    public class CertificateIdentifier
    {
        [DataMember(Order = 1)] public string StoreType { get; set; }
        [DataMember(Order = 2)] public string StorePath { get; set; }
        [DataMember(Order = 3)] public string SubjectName { get; set; }
        [DataMember(Order = 4)] public string Thumbprint { get; set; }

        /// <summary>The certificate, or null when it is not found (or has no private key when one is needed).</summary>
        public X509Certificate2 Find(bool needPrivateKey)
        {
            foreach (X509Certificate2 certificate in Candidates())
            {
                if (!String.IsNullOrEmpty(Thumbprint) && !String.Equals(certificate.Thumbprint, Thumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!String.IsNullOrEmpty(SubjectName) && !SubjectMatches(certificate, SubjectName))
                {
                    continue;
                }

                if (needPrivateKey && !certificate.HasPrivateKey)
                {
                    continue;
                }

                return certificate;
            }

            return null;
        }

        private static bool SubjectMatches(X509Certificate2 certificate, string subjectName)
        {
            if (subjectName.Contains("="))
            {
                return String.Equals(certificate.Subject.Replace(", ", ","), subjectName.Replace(", ", ","), StringComparison.OrdinalIgnoreCase);
            }

            return String.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), subjectName, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<X509Certificate2> Candidates()
        {
            if (String.IsNullOrEmpty(StorePath))
            {
                yield break;
            }

            if (String.Equals(StoreType, "Directory", StringComparison.OrdinalIgnoreCase) || Directory.Exists(StorePath))
            {
                if (!Directory.Exists(StorePath))
                {
                    yield break;
                }

                foreach (string file in Directory.GetFiles(StorePath))
                {
                    X509Certificate2 certificate = null;
                    try
                    {
                        certificate = new X509Certificate2(file);
                    }
                    catch (Exception)
                    {
                        // not a certificate file.
                    }

                    if (certificate != null)
                    {
                        yield return certificate;
                    }
                }

                yield break;
            }

            string[] parts = StorePath.Split('\\', '/');
            StoreLocation location = StoreLocation.CurrentUser;
            string storeName = parts[parts.Length - 1];
            if (parts.Length > 1)
            {
                location = (StoreLocation)Enum.Parse(typeof(StoreLocation), parts[0], true);
            }

            X509Store store = new X509Store(storeName, location);
            List<X509Certificate2> found = new List<X509Certificate2>();
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                found.AddRange(store.Certificates.Cast<X509Certificate2>());
            }
            catch (Exception)
            {
                // no such store.
            }
            finally
            {
                store.Close();
            }

            foreach (X509Certificate2 certificate in found)
            {
                yield return certificate;
            }
        }

        public override string ToString()
        {
            return String.Format("{0} in {1}", !String.IsNullOrEmpty(SubjectName) ? SubjectName : Thumbprint, StorePath);
        }
    }

    /// <summary>A certificate store: a directory of certificate files or an X509 store, as in CertificateIdentifier.</summary>
    [DataContract(Namespace = ApplicationConfiguration.Namespace)]
    public class CertificateStoreIdentifier
    {
        [DataMember(Order = 1)] public string StoreType { get; set; }
        [DataMember(Order = 2)] public string StorePath { get; set; }
    }

    /// <summary>Where trusted certificates are kept.</summary>
    [DataContract(Namespace = ApplicationConfiguration.Namespace)]
    public class CertificateTrustList : CertificateStoreIdentifier
    {
    }

    /// <summary>Accepts a certificate that is within its validity period and found in the trusted store.</summary>
    public class CertificateValidator : X509CertificateValidator
    {
        private CertificateTrustList m_trustedStore;

        /// <summary>Takes the trusted store; this stand-in has no issuer chains and keeps no rejected certificates.</summary>
        public void Update(CertificateTrustList issuerStore, CertificateTrustList trustedStore, CertificateStoreIdentifier rejectedCertificateStore)
        {
            m_trustedStore = trustedStore;
        }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null) throw new ArgumentNullException(nameof(certificate));
            DateTime now = DateTime.Now;
            if (now < certificate.NotBefore || now > certificate.NotAfter)
                throw new ServiceResultException(StatusCodes.BadCertificateTimeInvalid, "The certificate is not valid at this time.");
            // A certificate is trusted only when its own thumbprint is found in the trusted store.
            // The SDK's validator also accepts a certificate whose issuer chain ends in a trusted
            // certificate, and it checks revocation, which this stub never does.
            CertificateIdentifier trusted = new CertificateIdentifier { StoreType = m_trustedStore?.StoreType, StorePath = m_trustedStore?.StorePath, Thumbprint = certificate.Thumbprint };
            if (trusted.Find(false) == null)
                throw new ServiceResultException(StatusCodes.BadCertificateUntrusted, "The certificate is not in the trusted store.");
        }
    }
}
