// Stand-in for the OPC UA .NET SDK (Opc.Ua: identity tokens and user identities): written from the program's callers; not the SDK's code.
using System;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    /// <summary>What a client presents when it activates a session.</summary>
    public abstract class UserIdentityToken
    {
    }

    /// <summary>No user: an anonymous session.</summary>
    public class AnonymousIdentityToken : UserIdentityToken
    {
    }

    /// <summary>A user name and its password (already decrypted: there is no secure channel here).</summary>
    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }
    }

    /// <summary>A user certificate.</summary>
    public class X509IdentityToken : UserIdentityToken
    {
        public X509Certificate2 Certificate { get; set; }
    }

    /// <summary>A token issued by someone else (WS-Security / SAML), as the bytes of its XML.</summary>
    public class IssuedIdentityToken : UserIdentityToken
    {
        public byte[] DecryptedTokenData { get; set; }
    }

    /// <summary>The identity of a session's user, as the system context carries it.</summary>
    public interface IUserIdentity
    {
        /// <summary>A name to show for the user.</summary>
        string DisplayName { get; }

        /// <summary>The token the identity was made from (null for a parsed SAML token).</summary>
        UserIdentityToken GetIdentityToken();
    }

    /// <summary>A user identity accepted by the server.</summary>
    public class UserIdentity : IUserIdentity
    {
        private readonly UserIdentityToken m_token;

        public UserIdentity(SecurityToken token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            string name = null;
            SamlSecurityToken saml = token as SamlSecurityToken;
            if (saml != null && saml.Assertion != null)
            {
                foreach (SamlStatement statement in saml.Assertion.Statements)
                {
                    SamlSubjectStatement subject = statement as SamlSubjectStatement;
                    if (subject != null && subject.SamlSubject != null && !String.IsNullOrEmpty(subject.SamlSubject.Name))
                    {
                        name = subject.SamlSubject.Name;
                        break;
                    }
                }
            }
            DisplayName = name ?? token.Id;
        }

        public UserIdentity(UserNameIdentityToken token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            m_token = token;
            DisplayName = token.UserName;
        }

        public UserIdentity(X509IdentityToken token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            m_token = token;
            DisplayName = token.Certificate != null ? token.Certificate.Subject : null;
        }

        public string DisplayName { get; private set; }

        public UserIdentityToken GetIdentityToken()
        {
            return m_token;
        }
    }

    /// <summary>A message with a key and locale, to be translated; Text is the message formatted with its arguments.</summary>
    public class TranslationInfo
    {
        public TranslationInfo(string key, string locale, string text, params object[] args)
        {
            Text = (args == null || args.Length == 0 || text == null) ? text : String.Format(text, args);
        }

        public string Text { get; private set; }
    }
}
