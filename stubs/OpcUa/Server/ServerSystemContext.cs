// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: server system context): written from the program's callers; not the SDK's code.
using System;

namespace Opc.Ua.Server
{
    /// <summary>The system context of a server: its tables plus, in copies made for a call, the call's session and identity.</summary>
    public class ServerSystemContext : SystemContext
    {
        public ServerSystemContext(IServerInternal server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            NamespaceUris = server.NamespaceUris;
            TypeTable = server.TypeTree;
        }

        public INodeIdFactory NodeIdFactory { get; set; }
        public OperationContext OperationContext { get; set; }
        public object SessionId { get; set; }
        public object PreferredLocales { get; set; }
        public object ServerUris { get; set; }
        public object EncodeableFactory { get; set; }

        /// <summary>An independent copy.</summary>
        public ServerSystemContext Copy()
        {
            return (ServerSystemContext)MemberwiseClone();
        }

        /// <summary>A copy bound to the call's session and its identity.</summary>
        public ServerSystemContext Copy(OperationContext context)
        {
            ServerSystemContext copy = Copy();
            if (context != null)
            {
                copy.OperationContext = context;
                copy.SessionId = context.Session != null ? context.Session.Id : null;
                copy.UserIdentity = context.UserIdentity;
            }
            return copy;
        }

        /// <summary>A copy with the caller-specific parts of another context.</summary>
        public ServerSystemContext Copy(ServerSystemContext context)
        {
            ServerSystemContext copy = Copy();
            if (context != null)
            {
                copy.OperationContext = context.OperationContext;
                copy.SessionId = context.SessionId;
                copy.UserIdentity = context.UserIdentity;
                copy.PreferredLocales = context.PreferredLocales;
            }
            return copy;
        }
    }
}
