using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using System.Reflection;
using System.IdentityModel;
using System.IdentityModel.Tokens;
using System.IdentityModel.Selectors;
using System.ServiceModel.Security;

using Opc.Ua;
using Opc.Ua.Server;
using Opc.Ua.Com;


using log4net;
using log4net.Core;
using log4net.Appender;

namespace Belnelia.BPC.OpcUa.Server
{
	/// <summary>
	/// OPC UA server exposing the mMDM data model.
	/// </summary>
	public class MmdmOpcUaServer : Opc.Ua.Server.StandardServer
	{
		/// <summary>
		/// This type's namespace starts with "Belnelia.BPC.", so LogHelper's stack walk reports
		/// members of this class as the caller.
		/// </summary>
		private static readonly ILog diagnosticLog = LogManager.GetLogger(typeof(MmdmOpcUaServer));
		/// <summary>
		/// Assigned only by CreateUserIdentityValidators for an issued-token policy. When several
		/// such policies load, the last one wins.
		/// </summary>
		private SecurityTokenResolver m_tokenResolver;
		private SecurityTokenSerializer m_tokenSerializer;
		/// <summary>
		/// Assigned only when a Certificate policy's trust list parses. VerifyCertificate calls it
		/// for every X509 user token.
		/// </summary>
		private X509CertificateValidator m_certificateValidator;


		/// <summary>
		/// Creates the node managers for the server.
		/// </summary>
		/// <remarks>
		/// This method allows the sub-class create any additional node managers which it uses. The SDK
		/// always creates a CoreNodeManager which handles the built-in nodes defined by the specification.
		/// Any additional NodeManagers are expected to handle application specific nodes.
		/// </remarks>
		protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
		{
			// No IsDebugEnabled test is needed here, because Entering checks the level itself and
			// returns 0 when it is off.
			int startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);

			List<INodeManager> nodeManagers = new List<INodeManager>();

			// create the custom node managers.
			nodeManagers.Add(new MmdmNodeManager(server, configuration));

			// create master node manager.
			MasterNodeManager result = new MasterNodeManager(
				server,
				configuration,
				null,
				nodeManagers.ToArray());

			// Logs the exit at Debug and hands the master node manager back unchanged.
			return LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount, result);

		}

        /// <summary>
        /// These values are reported to clients as the server's build information. Version, build
        /// number and date come from the assembly.
        /// </summary>
        protected override Opc.Ua.ServerProperties LoadServerProperties()
        {
            return new Opc.Ua.ServerProperties()
            {
                ManufacturerName = "Example Automation Inc.",
                ProductName = "mMDM OPC UA Server",
                ProductUri = "http://opcua.example/MMDM/UA/Server/v1.0",
                SoftwareVersion = Utils.GetAssemblySoftwareVersion(),
                BuildNumber = Utils.GetAssemblyBuildNumber(),
                BuildDate = Utils.GetAssemblyTimestamp()
            };
        }


		/// <summary>
		/// Called when the server is starting.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		protected override void OnServerStarting(ApplicationConfiguration configuration)
		{
			// Stays 0 when Debug is off, and the matching Exiting then prints no elapsed time.
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}
			// Runs before base.OnServerStarting, so COM security is set before any work the base
			// startup does.
			Opc.Ua.Com.ComUtils.InitializeSecurity();

			Utils.Trace("The server is starting.");
			// Validators are created after the base class has started, from the same
			// configuration.
			base.OnServerStarting(configuration);

			// create the user validators from the configuration
			CreateUserIdentityValidators(configuration);

			if (diagnosticLog.IsDebugEnabled) {
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Called after the server has been started.
		/// </summary>
		protected override void OnServerStarted(IServerInternal server)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}
			// The handler is attached only after the base has started, when server.SessionManager
			// is in use. From then on every identity change passes through
			// SessionManager_ImpersonateUser.
			base.OnServerStarted(server);

			// request notifications when the user identity is changed.
			server.SessionManager.ImpersonateUser += new ImpersonateEventHandler(SessionManager_ImpersonateUser);
			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Creates the user identity validators.
		/// </summary>
		private void CreateUserIdentityValidators(ApplicationConfiguration configuration)
		// Effects:
		//	Creates validators for the user identity (and loads the issuers)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}

			for (int ii = 0; ii < configuration.ServerConfiguration.UserTokenPolicies.Count; ii++)
			{
				UserTokenPolicy policy = configuration.ServerConfiguration.UserTokenPolicies[ii];

				// The PolicyId names the configuration extension to load, so a policy without one
				// cannot be configured and is skipped.
				if (String.IsNullOrEmpty(policy.PolicyId))
				{
					continue;
				}

				if (policy.TokenType == UserTokenType.IssuedToken)
				{
					// The configuration must hold an extension element whose name is the PolicyId
					// in Namespaces.HierarchiesNamespace.
					XmlQualifiedName id = new XmlQualifiedName(policy.PolicyId, Namespaces.HierarchiesNamespace);
					CertificateIdentifier trustedIssuer = configuration.ParseExtension<CertificateIdentifier>(id);
					// A missing issuer is logged and the policy skipped, and any resolver from an
					// earlier policy is kept.
					if (trustedIssuer == null)
					{
						Utils.Trace(Utils.TraceMasks.Error, "Could not load CertificateIdentifier for UserTokenPolicy {0}", policy.PolicyId);
						LogHelper.Info(diagnosticLog, false, "Could not load CertificateIdentifier for UserTokenPolicy {0}", policy.PolicyId);
						continue;
					}
					m_tokenResolver = CreateSecurityTokenResolver(trustedIssuer);

					// create the token serializer.
					m_tokenSerializer = WSSecurityTokenSerializer.DefaultInstance;
				}

				// A policy has a single token type, so at most one of these two branches runs per
				// policy.
				if (policy.TokenType == UserTokenType.Certificate)
				{
					XmlQualifiedName id = new XmlQualifiedName(policy.PolicyId, Namespaces.HierarchiesNamespace);

					CertificateTrustList trustedUserCerts = configuration.ParseExtension<CertificateTrustList>(id);
					if (trustedUserCerts == null)
					{
						Utils.Trace(Utils.TraceMasks.Error, "Could not load CertificateTrustList for UserTokenPolicy {0}", policy.PolicyId);
						LogHelper.Info(diagnosticLog, false, "Could not load CertificateTrustList for UserTokenPolicy {0}", policy.PolicyId);
					}
					else
					{
						// The validator accepts a user certificate that is found in the configured
						// trust list.
						CertificateValidator certificateValidator = new CertificateValidator();
						certificateValidator.Update(null, trustedUserCerts, null);
						m_certificateValidator = certificateValidator;
					}
				}
			}
			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Handles the ImpersonateUser event of the SessionManager control.
		/// </summary>
		/// 
		/// <param name="session">The session of the event.</param> 
		/// <param name="args">The <see cref="Opc.Ua.Server.ImpersonateEventArgs"/> instance containing the event data.</param>
		/// 
		/// <remarks>
		/// This method is called to verify the identity of the user making the call.
		/// </remarks>
		private void SessionManager_ImpersonateUser(Opc.Ua.Server.Session session, ImpersonateEventArgs args)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}

			// check for a WSS token.
			IssuedIdentityToken wss = args.NewIdentity as IssuedIdentityToken;

			// Checks run in a fixed order: issued token, anonymous, user name, then certificate.
			// Each accepted branch sets args.Identity and returns.
			if (wss != null)
			{
				// parse the token.
				SecurityToken token = ParseAndVerifySamlToken(wss.DecryptedTokenData);

				// store an IIdentity representing user associated with saml token.
				args.Identity = new UserIdentity(token);

				// display the message in the console.
				Utils.Trace("SAML Token Accepted: {0}", args.Identity.DisplayName);
				LogHelper.Debug(diagnosticLog, false, "SAML Token Accepted: {0}", args.Identity.DisplayName);
				return;
			}

			// Anonymous sessions are always rejected, with BadIdentityTokenRejected.
			if (args.NewIdentity is AnonymousIdentityToken)
			{
				// create the translated message describing the problem.
				TranslationInfo messageToLog = new TranslationInfo(
					"InvalidUser",
					"en-US",
					"Either logon name or password is not valid for user 'Anonymous'.");

				// The text is passed as a format string, so any braces in it would be parsed. This
				// fixed text contains none.
				LogHelper.Error(diagnosticLog, false, messageToLog.Text);

				// throw error.
				throw new ServiceResultException(
					new ServiceResult(
						StatusCodes.BadIdentityTokenRejected,
						"InvalidUser",
						"http://opcua.example/infoplus.21/OpcUa/Server/",
						new LocalizedText(messageToLog)));
			}

			UserNameIdentityToken uit = args.NewIdentity as UserNameIdentityToken;

			if (uit != null)
			{
				// VerifyPassword throws on a bad logon or missing Read permission, so
				// args.Identity is set only after both checks pass.
				VerifyPassword(session, uit.UserName, uit.DecryptedPassword);
				args.Identity = new UserIdentity(uit);
				Utils.Trace("UserName Token Accepted: {0}", args.Identity.DisplayName);
				LogHelper.Debug(diagnosticLog, false, "UserName Token Accepted: {0}", args.Identity.DisplayName);
				return;
			}

			X509IdentityToken x509Token = args.NewIdentity as X509IdentityToken;

			// check for an X509 token.
			if (x509Token != null)
			{
				// VerifyCertificate throws BadIdentityTokenRejected on failure, so the identity is
				// assigned only for accepted certificates.
				VerifyCertificate(x509Token.Certificate);
				args.Identity = new UserIdentity(x509Token);
				Utils.Trace("X509 Token Accepted: {0}", args.Identity.DisplayName);
				LogHelper.Debug(diagnosticLog, false, "X509 Token Accepted: {0}", args.Identity.DisplayName);
				return;
			}
			// Reached only when the token is none of the handled types. args.Identity is then left
			// as the event supplied it.
			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Creates the security token resolver.
		/// </summary>
		private SecurityTokenResolver CreateSecurityTokenResolver(CertificateIdentifier issuerCertificate)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}

			if (issuerCertificate == null)
			{
				throw LogHelper.Throwing(diagnosticLog, Level.Error, false, new ArgumentNullException("issuerCertificate"));
			}

			X509Certificate2 certificate = issuerCertificate.Find(false);
			// Null here means the configured issuer certificate could not be found; it is reported
			// as BadCertificateInvalid.
			if (certificate == null)
			{
				throw LogHelper.Throwing(diagnosticLog, Level.Error, false, ServiceResultException.Create(StatusCodes.BadCertificateInvalid,
					"Could not find issuer certificate: {0}",
					issuerCertificate));
			}

			// The resolver holds only this issuer's certificate, so token keys are resolved
			// against that one certificate.
			SecurityTokenResolver results = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(
				new ReadOnlyCollection<SecurityToken>(new List<SecurityToken>() { new X509SecurityToken(certificate) }),
				false);

			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
			return results;
		}

		/// <summary>
		/// Verifies the user name and password provided in the identity token.
		/// </summary>
		/// 
		/// <param name="session"></param> 
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// 
		/// <exception cref="ServiceResultException">If the identity token is not accepted.</exception>
		private void VerifyPassword(Opc.Ua.Server.Session session, string userName, string password)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}
			
			//  If we are debugging...
			//
			if (diagnosticLog.IsDebugEnabled) 
			{
				//  Get the current windows identity for the thread to set on entry...
				//
				string threadUser = WindowsIdentity.GetCurrent().Name;

				//  Trace the entry....
				//
				LogHelper.Debug(diagnosticLog, false,
					"Entering {0}.  Current thread user is {1} for session {2}.", 
					System.Reflection.MethodBase.GetCurrentMethod().Name,
					threadUser,
					session.Id.ToString());
			}

			//  Attempt to impersonate the user...
			//
			SwitchUser switchUser = new SwitchUser(userName, password);
			// The same message covers a wrong name and a wrong password, so the reply does not say
			// which one failed.
			if (!switchUser.Impersonated)
			{
				// create the translated message describing the problem.
				TranslationInfo messageToLog = new TranslationInfo(
					"InvalidUser",
					"en-US",
					"Either logon name or password is not valid for user '{0}'.",
					userName);

				throw LogHelper.Throwing(diagnosticLog, Level.Error, false, new ServiceResultException(
					new ServiceResult(
						StatusCodes.BadIdentityTokenInvalid,
						"InvalidUser",
						"http://opcua.example/infoplus.21/OpcUa/Server/",
						new LocalizedText(messageToLog))));
			}


			//  If we are debugging...
			//
			if (diagnosticLog.IsDebugEnabled) 
			{
				//  Get the current windows identity for the thread to compare...
				//  (Should be changed to the user we are impersonating)
				//
				string threadUser = WindowsIdentity.GetCurrent().Name;

				//  Trace the entry....
				//
				LogHelper.Debug(diagnosticLog, false,
					"Inside {0}.  Current thread user is {1} for session {2}.", 
					System.Reflection.MethodBase.GetCurrentMethod().Name,
					threadUser,
					session.Id.ToString());
			}

			//  Now that we are impersonating the user, do something that requires
			//  the user's privileges...
			//
			try
			{
				//  Check for permission to logon to mMDM...
				//
				UnderlyingSystem system = new UnderlyingSystem(null);
				// The controller is fetched while impersonating, so the access check applies to
				// the logged-on user. If no controller implements IAccessControl, no check is made
				// and the user is accepted.
				Belnelia.Enterprise.IAccessControl accessControl = 
					system.ControlServices.GetController(typeof(Belnelia.BPC.Hierarchy.IHierarchyController)) as Belnelia.Enterprise.IAccessControl;
				if (accessControl != null)
				{
					// Read permission on the model is the minimum needed to log on.
					if (!accessControl.AccessCheck(accessControl, Belnelia.Enterprise.StandardPermissionEnum.Read, false))
					{
						// create the translated message describing the problem.
						TranslationInfo messageToLog = new TranslationInfo(
							"AccessDenied",
							"en-US",
							"User '{0}' is denied access to the mMDM data model.",
							userName);

						// The finally block below still ends the impersonation before this
						// exception leaves the method.
						throw LogHelper.Throwing(diagnosticLog, Level.Error, false, new ServiceResultException(
							new ServiceResult(
								StatusCodes.BadUserAccessDenied, 
								"AccessDenied",
								"http://opcua.example/infoplus.21/OpcUa/Server/",
								new LocalizedText(messageToLog))));
					}
				}
			}
			finally
			{
				//  Teardown the impersonation...
				//
				switchUser.Unimpersonate();
			}

			//  If we are debugging...
			//
			if (diagnosticLog.IsDebugEnabled) 
			{
				//  Get the current windows identity for the thread to set on the way out...
				//
				string threadUser = WindowsIdentity.GetCurrent().Name;

				//  Trace the exit....
				//
				LogHelper.Debug(diagnosticLog, false,
					"Leaving {0}.  Current thread user is {1} for session {2}.", 
					System.Reflection.MethodBase.GetCurrentMethod().Name,
					threadUser,
					session.Id.ToString());
			}
			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Verifies the certificate provided by the user.
		/// </summary>
		/// 
		/// <param name="certificate">The certificate.</param>
		/// 
		/// <exception cref="ServiceResultException">If the certificate is invalid.</exception>
		private void VerifyCertificate(X509Certificate2 certificate)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}
			try
			{
				// Any exception from the validator becomes BadIdentityTokenRejected, with the
				// original kept as the inner cause.
				m_certificateValidator.Validate(certificate);
			}
			catch (Exception e)
			{
				// create the translated message describing the problem.
				TranslationInfo messageToLog = new TranslationInfo(
					"InvalidCertificate",
					"en-US",
					"'{0}' is not a trusted user certificate.",
					certificate.Subject);

				throw new ServiceResultException(
					new ServiceResult(
						e,
						StatusCodes.BadIdentityTokenRejected,
						"InvalidCertificate",
						"http://opcua.example/infoplus.21/OpcUa/Server/",
						new LocalizedText(messageToLog)));

			}
			if (diagnosticLog.IsDebugEnabled) 
			{
				LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
			}
		}

		/// <summary>
		/// Verifies the user token and return the effective identity.
		/// </summary>
		/// 
		/// <param name="tokenData">The token data.</param>
		private SecurityToken ParseAndVerifySamlToken(byte[] tokenData)
		{
			int startTickCount = 0;
			if (diagnosticLog.IsDebugEnabled) 
			{
				startTickCount = LogHelper.Entering(diagnosticLog, Level.Debug, false);
			}
			XmlDocument document = new XmlDocument();
			// With no resolver, parsing the token never fetches external DTDs or entities.
			document.XmlResolver = null;
			XmlNodeReader reader = null;

			try
			{
				// parse the XML document.
				string xml = new UTF8Encoding().GetString(tokenData);
				// Leading whitespace before an XML declaration would make this assignment fail, so
				// the text is trimmed first.
				document.InnerXml = xml.Trim();

				// Only SAML 1.0 assertions are read. The BadNotSupported thrown here is caught
				// below and reported as BadIdentityTokenRejected.
				if (document.DocumentElement.NamespaceURI != "urn:oasis:names:tc:SAML:1.0:assertion")
				{
					throw new ServiceResultException(StatusCodes.BadNotSupported);
				}

				reader = new XmlNodeReader(document.DocumentElement);

				SamlSerializer serializer = new SamlSerializer();
				// Returning from inside try still runs the finally, so the reader is closed and
				// the exit logged.
				return serializer.ReadToken(
					reader, 
					m_tokenSerializer, 
					m_tokenResolver);
			}
			catch (Exception e)
			{
				// create the translated message describing the problem.
				TranslationInfo messageToLog = new TranslationInfo(
					"InvalidSamlToken",
					"en-US",
					"'{0}' is not a valid SAML token.",
					document.DocumentElement?.LocalName);

				// Every parse or verification failure, including bad UTF-8 or XML, is reported as
				// BadIdentityTokenRejected with the cause attached.
				throw new ServiceResultException(
					new ServiceResult(
						e,
						StatusCodes.BadIdentityTokenRejected,
						"InvalidSamlToken",
						"http://opcua.example/infoplus.21/OpcUa/Server/",
						new LocalizedText(messageToLog)));
			}
			finally
			{
				// The reader is null when parsing failed before it was created.
				if (reader != null)
				{
					reader.Close();
				}
				// The exit is logged in finally, so it appears on both success and failure.
				if (diagnosticLog.IsDebugEnabled) {
					LogHelper.Exiting(diagnosticLog, Level.Debug, false, startTickCount);
				}
			}
		}
	}
}
