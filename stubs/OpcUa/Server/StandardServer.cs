// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server: server, sessions, subscriptions): written from the program's callers; not the SDK's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc.Ua.Server
{
    /// <summary>
    /// The server: built by Start (called by ApplicationInstance), then reached in-process — there is
    /// no network here. Entry points for a client in the same process:
    /// <list type="bullet">
    /// <item><c>Session ActivateSession(UserIdentityToken identityToken)</c> — raises SessionManager.ImpersonateUser; a ServiceResultException from the handler propagates.</item>
    /// <item><c>void Stop()</c> — closes the sessions and disposes the node managers.</item>
    /// </list>
    /// The services are then called on the Session and its Subscriptions.
    /// </summary>
    public class StandardServer
    {
        private readonly object m_lock = new object();
        private ServerInternal m_server;

        public StandardServer()
        {
        }

        /// <summary>True between Start and Stop.</summary>
        internal bool IsRunning { get { return m_server != null; } }

        /// <summary>Opens a session for the token (null: anonymous) and returns it once the ImpersonateUser handlers accept it.</summary>
        public Session ActivateSession(UserIdentityToken identityToken)
        {
            ServerInternal server = m_server;
            if (server == null)
            {
                throw new ServiceResultException(StatusCodes.BadShutdown);
            }

            return server.SessionManager.ActivateSession(identityToken ?? new AnonymousIdentityToken());
        }

        /// <summary>Closes the sessions, stops sampling and disposes the node managers.</summary>
        public void Stop()
        {
            ServerInternal server;
            lock (m_lock)
            {
                server = m_server;
                m_server = null;
            }

            if (server == null)
            {
                return;
            }

            server.SessionManager.CloseAll();
            server.NodeManager.Shutdown();
            Utils.Trace("Server stopped.");
        }

        /// <summary>Builds the server internals and the node managers (ApplicationInstance.Start calls this).</summary>
        internal void Start(ApplicationConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            lock (m_lock)
            {
                if (m_server != null)
                {
                    throw new ServiceResultException(StatusCodes.BadInvalidState);
                }

                ServerInternal server = new ServerInternal(configuration);

                OnServerStarting(configuration);
                server.ServerProperties = LoadServerProperties();
                server.NodeManager = CreateMasterNodeManager(server, configuration);
                server.NodeManager.Startup();
                m_server = server;
                OnServerStarted(server);
            }
        }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new MasterNodeManager(server, configuration, null);
        }

        protected virtual ServerProperties LoadServerProperties()
        {
            return new ServerProperties();
        }

        protected virtual void OnServerStarting(ApplicationConfiguration configuration)
        {
            Utils.Trace("Server {0} starting.", configuration.ApplicationName);
        }

        protected virtual void OnServerStarted(IServerInternal server)
        {
            Utils.Trace("Server started.");
        }
    }

    /// <summary>The internals of a running server.</summary>
    internal sealed class ServerInternal : IServerInternal
    {
        public ServerInternal(ApplicationConfiguration configuration)
        {
            NamespaceUris = new NamespaceTable();
            NamespaceUris.GetIndexOrAppend(NamespaceTable.OpcUaNamespaceUri);
            NamespaceUris.GetIndexOrAppend(configuration.ApplicationUri);
            TypeTree = new TypeTable();
            AggregateManager = new AggregateManager();
            EventManager = new EventManager();
            SessionManager = new SessionManager(this);
            DefaultSystemContext = new ServerSystemContext(this);
        }

        public ServerProperties ServerProperties { get; set; }
        public MasterNodeManager NodeManager { get; set; }
        public ServerSystemContext DefaultSystemContext { get; private set; }
        public NamespaceTable NamespaceUris { get; private set; }
        public TypeTable TypeTree { get; private set; }
        public AggregateManager AggregateManager { get; private set; }
        public EventManager EventManager { get; private set; }
        public SessionManager SessionManager { get; private set; }

        /// <summary>No node raises events here (nothing calls NodeState.OnReportEvent), so there is nothing to forward.</summary>
        public void ReportEvent(ISystemContext context, IFilterTarget e)
        {
        }
    }

    /// <summary>Creates sessions and raises ImpersonateUser for their identity tokens.</summary>
    public class SessionManager
    {
        private readonly ServerInternal m_server;
        private readonly List<Session> m_sessions = new List<Session>();
        private int m_lastId;

        internal SessionManager(ServerInternal server)
        {
            m_server = server;
        }

        /// <summary>Raised to check (and translate) the identity token of a session being activated.</summary>
        public event ImpersonateEventHandler ImpersonateUser;

        internal Session ActivateSession(UserIdentityToken token)
        {
            Session session = new Session(m_server, new NodeId("Session" + Interlocked.Increment(ref m_lastId), 1));
            ImpersonateEventArgs args = new ImpersonateEventArgs(token);

            ImpersonateEventHandler handler = ImpersonateUser;
            if (handler != null)
            {
                handler(session, args);
            }

            session.Identity = args.Identity;
            lock (m_sessions)
            {
                m_sessions.Add(session);
            }
            return session;
        }

        internal void Remove(Session session)
        {
            lock (m_sessions)
            {
                m_sessions.Remove(session);
            }
        }

        internal void CloseAll()
        {
            Session[] sessions;
            lock (m_sessions)
            {
                sessions = m_sessions.ToArray();
            }

            foreach (Session session in sessions)
            {
                session.Close();
            }
        }
    }

    /// <summary>
    /// A client's session. Entry points (each goes through the MasterNodeManager; errors per operation come
    /// back as status codes):
    /// <list type="bullet">
    /// <item><c>ServiceResult Browse(NodeId nodeToBrowse, BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint maxReferences, out IList&lt;ReferenceDescription&gt; references, out byte[] continuationPoint)</c></item>
    /// <item><c>ServiceResult BrowseNext(byte[] continuationPoint, bool release, out IList&lt;ReferenceDescription&gt; references, out byte[] revisedContinuationPoint)</c></item>
    /// <item><c>IList&lt;DataValue&gt; Read(IList&lt;ReadValueId&gt; nodesToRead)</c> — an operation's error is the DataValue's StatusCode.</item>
    /// <item><c>IList&lt;HistoryReadResult&gt; HistoryRead(HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList&lt;HistoryReadValueId&gt; nodesToRead)</c></item>
    /// <item><c>Subscription CreateSubscription(double publishingInterval)</c>, <c>void Close()</c></item>
    /// </list>
    /// </summary>
    public class Session
    {
        private readonly ServerInternal m_server;
        private readonly Dictionary<Guid, object> m_historyContinuationPoints = new Dictionary<Guid, object>();
        private readonly Dictionary<Guid, ContinuationPoint> m_browseContinuationPoints = new Dictionary<Guid, ContinuationPoint>();
        private readonly List<Subscription> m_subscriptions = new List<Subscription>();
        private bool m_closed;

        internal Session(ServerInternal server, NodeId id)
        {
            m_server = server;
            Id = id;
        }

        public NodeId Id { get; private set; }

        /// <summary>The identity the ImpersonateUser handler accepted.</summary>
        public IUserIdentity Identity { get; internal set; }

        public void SaveHistoryContinuationPoint(Guid id, object continuationPoint)
        {
            lock (m_historyContinuationPoints)
            {
                m_historyContinuationPoints[id] = continuationPoint;
            }
        }

        /// <summary>The object saved under the point (removed from the session), or null.</summary>
        public object RestoreHistoryContinuationPoint(byte[] continuationPoint)
        {
            if (continuationPoint == null || continuationPoint.Length != 16)
            {
                return null;
            }

            Guid id = new Guid(continuationPoint);
            lock (m_historyContinuationPoints)
            {
                object result;
                if (m_historyContinuationPoints.TryGetValue(id, out result))
                {
                    m_historyContinuationPoints.Remove(id);
                }
                return result;
            }
        }

        /// <summary>Browses one node: references of that type (and subtypes) in that direction, at most maxReferences (0: all); a continuation point when more remain.</summary>
        public ServiceResult Browse(NodeId nodeToBrowse, BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint maxReferences, out IList<ReferenceDescription> references, out byte[] continuationPoint)
        {
            CheckOpen();
            List<ReferenceDescription> result = new List<ReferenceDescription>();
            references = result;
            continuationPoint = null;

            ContinuationPoint point;
            ServiceResult error = m_server.NodeManager.Browse(Context(), nodeToBrowse, browseDirection, referenceTypeId, includeSubtypes, maxReferences, result, out point);
            continuationPoint = Save(point);
            return error;
        }

        /// <summary>Continues a browse (or releases its continuation point).</summary>
        public ServiceResult BrowseNext(byte[] continuationPoint, bool release, out IList<ReferenceDescription> references, out byte[] revisedContinuationPoint)
        {
            CheckOpen();
            List<ReferenceDescription> result = new List<ReferenceDescription>();
            references = result;
            revisedContinuationPoint = null;

            ContinuationPoint point = null;
            if (continuationPoint != null && continuationPoint.Length == 16)
            {
                Guid id = new Guid(continuationPoint);
                lock (m_browseContinuationPoints)
                {
                    if (m_browseContinuationPoints.TryGetValue(id, out point))
                    {
                        m_browseContinuationPoints.Remove(id);
                    }
                }
            }

            if (point == null)
            {
                return StatusCodes.BadContinuationPointInvalid;
            }

            if (release)
            {
                point.Dispose();
                return ServiceResult.Good;
            }

            ServiceResult error = m_server.NodeManager.BrowseNext(Context(), ref point, result);
            revisedContinuationPoint = Save(point);
            return error;
        }

        /// <summary>Reads attributes; an operation's error is the StatusCode of its DataValue.</summary>
        public IList<DataValue> Read(IList<ReadValueId> nodesToRead)
        {
            CheckOpen();
            return m_server.NodeManager.Read(Context(), 0, nodesToRead);
        }

        /// <summary>Reads history; each result's StatusCode is the operation's status.</summary>
        public IList<HistoryReadResult> HistoryRead(HistoryReadDetails details, TimestampsToReturn timestampsToReturn, bool releaseContinuationPoints, IList<HistoryReadValueId> nodesToRead)
        {
            CheckOpen();
            return m_server.NodeManager.HistoryRead(Context(), details, timestampsToReturn, releaseContinuationPoints, nodesToRead);
        }

        /// <summary>Creates a subscription for monitored items.</summary>
        public Subscription CreateSubscription(double publishingInterval)
        {
            CheckOpen();
            Subscription subscription = new Subscription(m_server, this, publishingInterval);
            lock (m_subscriptions)
            {
                m_subscriptions.Add(subscription);
            }
            return subscription;
        }

        /// <summary>Deletes the subscriptions and continuation points and tells the node managers.</summary>
        public void Close()
        {
            Subscription[] subscriptions;
            lock (m_subscriptions)
            {
                if (m_closed)
                {
                    return;
                }
                m_closed = true;
                subscriptions = m_subscriptions.ToArray();
                m_subscriptions.Clear();
            }

            foreach (Subscription subscription in subscriptions)
            {
                subscription.Delete();
            }

            lock (m_browseContinuationPoints)
            {
                foreach (ContinuationPoint point in m_browseContinuationPoints.Values)
                {
                    point.Dispose();
                }
                m_browseContinuationPoints.Clear();
            }

            lock (m_historyContinuationPoints)
            {
                m_historyContinuationPoints.Clear();
            }

            m_server.NodeManager.SessionClosing(Context(), Id);
            m_server.SessionManager.Remove(this);
        }

        internal OperationContext Context()
        {
            return new OperationContext(this);
        }

        internal void Removed(Subscription subscription)
        {
            lock (m_subscriptions)
            {
                m_subscriptions.Remove(subscription);
            }
        }

        private void CheckOpen()
        {
            if (m_closed)
            {
                throw new ServiceResultException(StatusCodes.BadSessionClosed);
            }
        }

        private byte[] Save(ContinuationPoint point)
        {
            if (point == null)
            {
                return null;
            }

            lock (m_browseContinuationPoints)
            {
                m_browseContinuationPoints[point.Id] = point;
            }
            return point.Id.ToByteArray();
        }
    }

    /// <summary>
    /// Monitored items of a session. Entry points:
    /// <list type="bullet">
    /// <item><c>IList&lt;ServiceResult&gt; CreateMonitoredItems(TimestampsToReturn timestampsToReturn, IList&lt;MonitoredItemCreateRequest&gt; itemsToCreate, out IList&lt;MonitoredItem&gt; monitoredItems)</c></item>
    /// <item><c>IList&lt;ServiceResult&gt; ModifyMonitoredItems(TimestampsToReturn timestampsToReturn, IList&lt;MonitoredItemModifyRequest&gt; itemsToModify)</c> — by each request's MonitoredItemId</item>
    /// <item><c>IList&lt;ServiceResult&gt; SetMonitoringMode(MonitoringMode monitoringMode, IList&lt;uint&gt; monitoredItemIds)</c></item>
    /// <item><c>IList&lt;ServiceResult&gt; DeleteMonitoredItems(IList&lt;uint&gt; monitoredItemIds)</c></item>
    /// <item><c>IDictionary&lt;uint, IList&lt;DataValue&gt;&gt; Publish()</c> — the values queued since the last call, by client handle</item>
    /// <item><c>void Delete()</c></item>
    /// </list>
    /// </summary>
    public class Subscription
    {
        private static long s_lastId;
        private readonly ServerInternal m_server;
        private readonly Session m_session;
        private readonly Dictionary<uint, MonitoredItem> m_items = new Dictionary<uint, MonitoredItem>();

        internal Subscription(ServerInternal server, Session session, double publishingInterval)
        {
            m_server = server;
            m_session = session;
            Id = (uint)Interlocked.Increment(ref s_lastId);
            PublishingInterval = publishingInterval > 0 ? publishingInterval : 1000;
        }

        public uint Id { get; private set; }
        public double PublishingInterval { get; private set; }

        /// <summary>The items of the subscription.</summary>
        public IList<MonitoredItem> MonitoredItems
        {
            get { lock (m_items) return m_items.Values.ToList(); }
        }

        /// <summary>Creates monitored items; monitoredItems[i] is null where the result is bad.</summary>
        public IList<ServiceResult> CreateMonitoredItems(TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, out IList<MonitoredItem> monitoredItems)
        {
            IList<IMonitoredItem> created;
            IList<ServiceResult> errors = m_server.NodeManager.CreateMonitoredItems(m_session.Context(), Id, PublishingInterval, timestampsToReturn, itemsToCreate, out created);

            MonitoredItem[] result = new MonitoredItem[itemsToCreate.Count];
            lock (m_items)
            {
                for (int ii = 0; ii < result.Length; ii++)
                {
                    result[ii] = created[ii] as MonitoredItem;
                    if (result[ii] != null)
                    {
                        m_items[result[ii].Id] = result[ii];
                    }
                }
            }

            monitoredItems = result;
            return errors;
        }

        /// <summary>Modifies the items named by the requests' MonitoredItemId.</summary>
        public IList<ServiceResult> ModifyMonitoredItems(TimestampsToReturn timestampsToReturn, IList<MonitoredItemModifyRequest> itemsToModify)
        {
            IList<IMonitoredItem> items = Find(itemsToModify.Select(r => r.MonitoredItemId).ToList());
            return m_server.NodeManager.ModifyMonitoredItems(m_session.Context(), timestampsToReturn, items, itemsToModify);
        }

        public IList<ServiceResult> SetMonitoringMode(MonitoringMode monitoringMode, IList<uint> monitoredItemIds)
        {
            return m_server.NodeManager.SetMonitoringMode(m_session.Context(), monitoringMode, Find(monitoredItemIds));
        }

        public IList<ServiceResult> DeleteMonitoredItems(IList<uint> monitoredItemIds)
        {
            IList<IMonitoredItem> items = Find(monitoredItemIds);
            IList<ServiceResult> errors = m_server.NodeManager.DeleteMonitoredItems(m_session.Context(), items);
            lock (m_items)
            {
                for (int ii = 0; ii < items.Count; ii++)
                {
                    if (items[ii] != null && ServiceResult.IsGood(errors[ii]))
                    {
                        m_items.Remove(items[ii].Id);
                    }
                }
            }
            return errors;
        }

        /// <summary>The values queued since the last call by the items in Reporting mode, by client handle.</summary>
        public IDictionary<uint, IList<DataValue>> Publish()
        {
            Dictionary<uint, IList<DataValue>> result = new Dictionary<uint, IList<DataValue>>();
            foreach (MonitoredItem item in MonitoredItems)
            {
                if (item.MonitoringMode != MonitoringMode.Reporting)
                {
                    continue;
                }

                IList<DataValue> values = item.Publish();
                if (values.Count == 0)
                {
                    continue;
                }

                IList<DataValue> existing;
                if (result.TryGetValue(item.ClientHandle, out existing))
                {
                    foreach (DataValue value in values) existing.Add(value);
                }
                else
                {
                    result[item.ClientHandle] = values;
                }
            }
            return result;
        }

        /// <summary>Deletes all monitored items and the subscription.</summary>
        public void Delete()
        {
            List<uint> ids;
            lock (m_items)
            {
                ids = m_items.Keys.ToList();
            }

            if (ids.Count > 0)
            {
                DeleteMonitoredItems(ids);
            }

            m_session.Removed(this);
        }

        private IList<IMonitoredItem> Find(IList<uint> ids)
        {
            IMonitoredItem[] result = new IMonitoredItem[ids.Count];
            lock (m_items)
            {
                for (int ii = 0; ii < ids.Count; ii++)
                {
                    MonitoredItem item;
                    m_items.TryGetValue(ids[ii], out item);
                    result[ii] = item;
                }
            }
            return result;
        }
    }
}
