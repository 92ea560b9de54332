/*
 * Checks which identity tokens activate a session and what the resulting user may read. User-name
 * log-ons go through the fixture's Open; the other tokens go straight to Server.ActivateSession.
 * Both report a refusal as a ServiceResultException carrying the status. Tests that need a
 * different setup edit the workspace file or the current user's certificate store and undo the
 * change in finally, so the shared server sees its original state again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

namespace Belnelia.BPC.OpcUa.Server.Tests
{
  /// <summary>Client log-on: SessionManager_ImpersonateUser through the stand-in's session activation.</summary>
  [Collection("Server")]
  public class LogonTests
  {
    private readonly ServerFixture m_fixture;

    public LogonTests(ServerFixture fixture)
    {
      m_fixture = fixture;
    }

    [Fact]
    public void ListedUserLogsOnAndReadsUnderThatName()
    {
      // The test opens its own session and closes it in finally, leaving the fixture's session
      // untouched.
      Session session = m_fixture.Open(ServerFixture.User, ServerFixture.Password);
      try
      {
        // The session's display name and the token it sent must both carry the listed user name.
        Assert.Equal(ServerFixture.User, session.Identity.DisplayName);
        Assert.Equal(ServerFixture.User, ((UserNameIdentityToken)session.Identity.GetIdentityToken()).UserName);

        // The item's access level comes from CheckReadAccess, which logs the session's user on again.
        DataValue value = session.Read(new[] { new ReadValueId { NodeId = m_fixture.Id("{Equipment:1}@Pump.Model"), AttributeId = Attributes.Value } })[0];
        Assert.True(StatusCode.IsGood(value.StatusCode), value.StatusCode.ToString());
        Assert.Equal("CP-200", value.Value);
      }
      finally
      {
        session.Close();
      }
    }

    /// <summary>
    /// A wrong password is refused as an invalid token. The right password with reads denied on the
    /// Hierarchy repository is refused as access denied, so logging on needs read access there.
    /// </summary>
    [Theory]
    [InlineData("wrong", false, StatusCodes.BadIdentityTokenInvalid)]
    [InlineData(ServerFixture.Password, true, StatusCodes.BadUserAccessDenied)]
    public void UserNameLogOnIsRefused(string password, bool denyReadOnHierarchies, uint expected)
    {
      string original = File.ReadAllText(m_fixture.WorkspacePath);
      try
      {
        // The DenyRead element is inserted into Access only in the second case, and only then is
        // the file written back.
        if (denyReadOnHierarchies)
        {
          // The platform stand-in re-reads the file when it changes.
          File.WriteAllText(m_fixture.WorkspacePath, original.Replace("<Access>", "<Access><DenyRead repository=\"Hierarchy\"/>"));
        }
        ServiceResultException e = Assert.Throws<ServiceResultException>(() => m_fixture.Open(ServerFixture.User, password));
        Assert.Equal(expected, e.StatusCode);
      }
      finally
      {
        if (denyReadOnHierarchies)
          File.WriteAllText(m_fixture.WorkspacePath, original);
      }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"/>")]
    [InlineData("not XML at all")]
    public void AnonymousAndNonSamlTokensAreRejected(string issuedTokenData)
    {
      // null stands for an anonymous log-on. The two strings make issued tokens, one with an empty
      // SAML assertion and one with non-XML data. All three must be rejected the same way.
      UserIdentityToken token = issuedTokenData == null
        ? (UserIdentityToken)new AnonymousIdentityToken()
        : new IssuedIdentityToken { DecryptedTokenData = Encoding.UTF8.GetBytes(issuedTokenData) };

      ServiceResultException e = Assert.Throws<ServiceResultException>(() => m_fixture.Server.ActivateSession(token));
      Assert.Equal(StatusCodes.BadIdentityTokenRejected, e.StatusCode);
    }

    /// <summary>
    /// A certificate is trusted when it is in the configured trust list, Mono's default store (CurrentUser "MY");
    /// it cannot be impersonated, so the access checks that log the session's user on refuse it.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UserCertificateIsAcceptedOnlyWhenTrusted(bool inStore)
    {
      X509Certificate2 certificate = MakeCertificate();
      // The parameterless constructor selects the current user's personal (My) store.
      X509Store store = new X509Store();
      if (inStore)
      {
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        store.Close();
      }
      try
      {
        X509IdentityToken token = new X509IdentityToken { Certificate = certificate };
        if (inStore)
        {
          Session session = m_fixture.Server.ActivateSession(token);
          Assert.Equal(certificate.Subject, session.Identity.DisplayName);
          DataValue value = session.Read(new[] { new ReadValueId { NodeId = m_fixture.Id("{Equipment:1}@Pump.Model"), AttributeId = Attributes.Value } })[0];
          Assert.Equal(StatusCodes.BadUserAccessDenied, value.StatusCode.Code);
          session.Close();
        }
        else
        {
          ServiceResultException e = Assert.Throws<ServiceResultException>(() => m_fixture.Server.ActivateSession(token));
          Assert.Equal(StatusCodes.BadIdentityTokenRejected, e.StatusCode);
        }
      }
      finally
      {
        // The certificate is removed even after a failed assertion, so it does not stay trusted
        // for later tests.
        if (inStore)
        {
          store.Open(OpenFlags.ReadWrite);
          store.Remove(certificate);
          store.Close();
        }
      }
    }

    /// <summary>A new self-signed certificate (Mono has no CertificateRequest), made with openssl.</summary>
    private static X509Certificate2 MakeCertificate()
    {
      // A unique folder per call keeps repeated runs apart. It is deleted together with the key
      // file once the certificate bytes are in memory.
      string folder = Path.Combine(Path.GetTempPath(), "LogonTests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      try
      {
        string der = Path.Combine(folder, "user.der");
        // A one-day RSA 2048 certificate with no key passphrase and a unique common name, written
        // as DER.
        ProcessStartInfo start = new ProcessStartInfo("openssl",
          $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN=LogonTests {Guid.NewGuid():N}\" -keyout \"{Path.Combine(folder, "user.key")}\" -outform DER -out \"{der}\"")
        {
          UseShellExecute = false,
          RedirectStandardError = true
        };
        using (Process process = Process.Start(start))
        {
          // Standard error is read to its end before waiting, so a full pipe cannot block openssl,
          // and its text becomes the failure message.
          string error = process.StandardError.ReadToEnd();
          process.WaitForExit();
          Assert.True(process.ExitCode == 0, error);
        }
        // Only the DER bytes are loaded, so the returned certificate has no private key.
        return new X509Certificate2(File.ReadAllBytes(der));
      }
      finally
      {
        Directory.Delete(folder, true);
      }
    }
  }
}
