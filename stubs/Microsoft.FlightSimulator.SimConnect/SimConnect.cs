/*
 * Stand-in for the simulator's managed client library (there is no simulator here), written from the
 * connector's calls. The SimConnect class is one client connection to the simulator that
 * SimulatorState plays from its JSON state file. Each variable is read and written in the unit its
 * data definition names, converted from and to the state's canonical units (SimulationUnits.cs). Calls only record what the client asks for; each
 * answer comes through the OnRecv* events on a later ReceiveMessage, on the caller's thread: the open
 * message first, then queued events, exceptions and system states, then facility and jetway
 * answers, then the data requests that are due. Data definitions are lists of simulation variables; an answer lays their values out in
 * definition order (FLOAT64 as 8 bytes, INT32 as 4, STRING8 and STRING256 as 8 and 256 ANSI bytes)
 * and marshals those bytes into the struct the client registered, as the connector's structs
 * expect. SetDataOnSimObject writes back into the state, client events reach every connection that
 * put them in a notification group, and client data areas are read from the state by their mapped
 * names (base64 bytes). Facility and jetway requests (SimConnect.Facilities.cs) answer from the
 * airport entries of the state.
 */
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>One client connection to the simulator.</summary>
    public partial class SimConnect : IDisposable
    {
        /// <summary>Marks an argument the caller does not use, such as an untagged datum id.</summary>
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        /// <summary>The user's aircraft (the only object; any object id reads and writes it).</summary>
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        /// <summary>Connects with the local configuration (the only one there is).</summary>
        public const uint SIMCONNECT_OPEN_CONFIGINDEX_LOCAL = uint.MaxValue;

        /// <summary>The state's entries that give the open message's application name and version ("major.minor.build.build").</summary>
        private const string ApplicationNameVariable = "APPLICATION NAME";
        private const string ApplicationVersionVariable = "APPLICATION VERSION";

        /// <summary>Exception code: an id (definition, event, area) the connection never set up.</summary>
        private const uint ExceptionUnknownId = 1;

        /// <summary>HRESULT_FROM_WIN32(ERROR_BROKEN_PIPE): what calls give once the simulator has quit.</summary>
        private const int ClosedHResult = unchecked((int)0x8007006D);

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
        public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
        public delegate void RecvAirportListEventHandler(SimConnect sender, SIMCONNECT_RECV_AIRPORT_LIST data);
        public delegate void RecvFacilityDataEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data);
        public delegate void RecvFacilityDataEndEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data);
        public delegate void RecvJetwayDataEventHandler(SimConnect sender, SIMCONNECT_RECV_JETWAY_DATA data);

        /// <summary>Raised on the first ReceiveMessage of the connection.</summary>
        public event RecvOpenEventHandler OnRecvOpen;
        /// <summary>Raised once when the simulator quits (its state file is gone); later calls fail.</summary>
        public event RecvQuitEventHandler OnRecvQuit;
        /// <summary>Client events of this connection's notification groups, and numeric system events.</summary>
        public event RecvEventEventHandler OnRecvEvent;
        /// <summary>System events whose value is a file name, such as "AircraftLoaded".</summary>
        public event RecvEventFilenameEventHandler OnRecvEventFilename;
        /// <summary>Answers to RequestSystemState.</summary>
        public event RecvSystemStateEventHandler OnRecvSystemState;
        /// <summary>Calls that named something this connection never set up.</summary>
        public event RecvExceptionEventHandler OnRecvException;
        /// <summary>Answers to RequestDataOnSimObject.</summary>
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        /// <summary>Answers to RequestDataOnSimObjectType.</summary>
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
        /// <summary>Answers to RequestClientData.</summary>
        public event RecvClientDataEventHandler OnRecvClientData;
        /// <summary>One item (the facility or one entry of its lists) of an answer to RequestFacilityData.</summary>
        public event RecvFacilityDataEventHandler OnRecvFacilityData;
        /// <summary>The end of an answer to RequestFacilityData, sent after its items.</summary>
        public event RecvFacilityDataEndEventHandler OnRecvFacilityDataEnd;
        /// <summary>Answers to RequestJetwayData.</summary>
        public event RecvJetwayDataEventHandler OnRecvJetwayData;
#pragma warning disable CS0067 // This simulator sends no airport lists, so this is never raised.
        public event RecvAirportListEventHandler OnRecvAirportList;
#pragma warning restore CS0067

        private readonly SimulatorState _sim;
        private bool _openSent;
        private bool _closed;
        private bool _disposed;
        private uint _sendId;
        private long _receiveCalls;

        private readonly Dictionary<uint, Definition<Datum>> _definitions = new Dictionary<uint, Definition<Datum>>();
        private readonly Dictionary<uint, Definition<ClientDatum>> _clientDefinitions = new Dictionary<uint, Definition<ClientDatum>>();
        private readonly Dictionary<uint, string> _clientAreas = new Dictionary<uint, string>();
        private readonly Dictionary<uint, string> _mappedEvents = new Dictionary<uint, string>();
        private readonly Dictionary<uint, HashSet<uint>> _groups = new Dictionary<uint, HashSet<uint>>();
        private readonly List<SystemEventSubscription> _systemEvents = new List<SystemEventSubscription>();
        private readonly List<Request> _requests = new List<Request>();
        private readonly List<Action> _messages = new List<Action>();
        /// <summary>Answers built from the state on the next ReceiveMessage (facility and jetway requests).</summary>
        private readonly List<Func<List<Action>>> _stateAnswers = new List<Func<List<Action>>>();

        /// <summary>
        /// Opens a connection. The window handle, user event and wait handle are not used: messages
        /// are only delivered by ReceiveMessage. Throws a COMException (0x80004005) when the
        /// simulator is not running, i.e. SIMCONNECT_STATE_FILE names no readable state file.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            lock (SimulatorState.Sync)
            {
                _sim = SimulatorState.Open();
                _sim.Connections.Add(this);
            }
        }

        /// <summary>Closes the connection; pending answers are dropped.</summary>
        public void Dispose()
        {
            lock (SimulatorState.Sync)
            {
                _disposed = true;
                _sim.Connections.Remove(this);
                _requests.Clear();
                _messages.Clear();
                _stateAnswers.Clear();
            }
        }

        /// <summary>
        /// Appends a simulation variable to a data definition; the struct's next field receives it,
        /// in the named unit (SimulationUnits.cs).
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                DefinitionOf(_definitions, DefineID).Add(new Datum((DatumName ?? "").Trim(), (UnitsName ?? "").Trim(), DatumType));
            }
        }

        /// <summary>Empties a data definition; the registered struct type stays.</summary>
        public void ClearDataDefinition(Enum DefineID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                DefinitionOf(_definitions, DefineID).Clear();
            }
        }

        /// <summary>Names the struct that answers on this definition are marshalled into.</summary>
        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                DefinitionOf(_definitions, dwID).SetStruct(typeof(T));
            }
        }

        /// <summary>
        /// Names the struct for the messages of kind TRecv on a definition: client data answers for
        /// SIMCONNECT_RECV_CLIENT_DATA, simulation-object answers otherwise.
        /// </summary>
        public void RegisterStruct<TRecv, T>(Enum dwID) where TRecv : SIMCONNECT_RECV
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                if (typeof(SIMCONNECT_RECV_CLIENT_DATA).IsAssignableFrom(typeof(TRecv)))
                {
                    DefinitionOf(_clientDefinitions, dwID).SetStruct(typeof(T));
                }
                else
                {
                    DefinitionOf(_definitions, dwID).SetStruct(typeof(T));
                }
            }
        }

        /// <summary>
        /// Asks for a definition's values through OnRecvSimobjectData: ONCE on the next
        /// ReceiveMessage, VISUAL_FRAME on every one, SECOND at most once a second. origin periods
        /// are skipped first, interval periods between answers, and limit (if not 0) ends it. Asking
        /// again with the same request id replaces a periodic request, unless nothing changed.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                var definition = FindDefinition(_definitions, DefineID, 2);
                if (definition != null)
                {
                    AddRequest(new Request(RequestKind.SimObject, IdOf(RequestID), definition, null,
                        Period == SIMCONNECT_PERIOD.ONCE ? RequestPeriod.Once : Period == SIMCONNECT_PERIOD.SECOND ? RequestPeriod.Second : RequestPeriod.Frame,
                        origin, interval, limit, false, DateTime.UtcNow, _receiveCalls));
                }
            }
        }

        /// <summary>Asks once for a definition's values on the user's aircraft, through OnRecvSimobjectDataBytype.</summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                var definition = FindDefinition(_definitions, DefineID, 2);
                if (definition != null)
                {
                    AddRequest(new Request(RequestKind.ByType, IdOf(RequestID), definition, null, RequestPeriod.Once,
                        0, 0, 0, false, DateTime.UtcNow, _receiveCalls));
                }
            }
        }

        /// <summary>
        /// Writes a value into the state: a number or string goes to the definition's first
        /// variable, a struct is laid out as bytes and split over the variables in definition order.
        /// Numbers are taken in the units the definition names and stored in the canonical ones.
        /// </summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                var definition = FindDefinition(_definitions, DefineID, 1);
                if (definition == null || pDataSet == null)
                {
                    return;
                }

                var datums = definition.Items;
                if (pDataSet is string || pDataSet.GetType().IsPrimitive || pDataSet is decimal)
                {
                    Datum first = datums[0];
                    _sim.Write(first.Name, first.Type == SIMCONNECT_DATATYPE.STRING256 || first.Type == SIMCONNECT_DATATYPE.STRING8
                        ? Convert.ToString(pDataSet, System.Globalization.CultureInfo.InvariantCulture)
                        : (object)SimulationUnits.ToCanonical(Convert.ToDouble(pDataSet, System.Globalization.CultureInfo.InvariantCulture), first.Units));
                    return;
                }

                byte[] bytes = StructToBytes(pDataSet, datums.Sum(d => d.Size));
                int offset = 0;
                foreach (Datum datum in datums)
                {
                    object value = datum.Decode(bytes, offset);
                    _sim.Write(datum.Name, value is double number ? SimulationUnits.ToCanonical(number, datum.Units) : value);
                    offset += datum.Size;
                }
            }
        }

        /// <summary>Gives a client event id a simulator event name ("#number" for numbered events).</summary>
        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                _mappedEvents[IdOf(EventID)] = (EventName ?? "").Trim();
            }
        }

        /// <summary>Puts a mapped client event into a notification group, so this connection receives it.</summary>
        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                uint group = IdOf(GroupID);
                if (!_groups.TryGetValue(group, out var events))
                {
                    _groups[group] = events = new HashSet<uint>();
                }
                events.Add(IdOf(EventID));
            }
        }

        /// <summary>
        /// Sends a mapped client event: its value is kept in the state under the event's name, and
        /// every connection that has the same simulator event in a notification group receives it
        /// through OnRecvEvent, under its own client event id.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                if (!_mappedEvents.TryGetValue(IdOf(EventID), out string name))
                {
                    QueueException(ExceptionUnknownId, 2);
                    return;
                }

                _sim.Write(name, (double)dwData);
                if (string.Equals(name, ToggleJetwayEvent, StringComparison.OrdinalIgnoreCase))
                {
                    ToggleNearestJetway();
                }
                foreach (SimConnect connection in _sim.Connections)
                {
                    connection.QueueClientEvent(name, dwData);
                }
            }
        }

        /// <summary>
        /// Sends a client event with five data values (the connector finds this by reflection for
        /// the MSFS 2024 door points). The first value is kept and forwarded as TransmitClientEvent does.
        /// </summary>
        public void TransmitClientEvent_EX1(uint ObjectID, Enum EventID, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags,
            uint dwData0, uint dwData1, uint dwData2, uint dwData3, uint dwData4)
        {
            TransmitClientEvent(ObjectID, EventID, dwData0, GroupID, Flags);
        }

        /// <summary>
        /// Subscribes to a system event by name. It fires whenever the state's value of that name
        /// changes: a string through OnRecvEventFilename, a number through OnRecvEvent.
        /// </summary>
        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                string name = (SystemEventName ?? "").Trim();
                _systemEvents.Add(new SystemEventSubscription(IdOf(EventID), name, _sim.Get(name)));
            }
        }

        /// <summary>Asks for a system state by name; the answer is the state's value of that name as text.</summary>
        public void RequestSystemState(Enum RequestID, string szState)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                var message = new SIMCONNECT_RECV_SYSTEM_STATE
                {
                    dwRequestID = IdOf(RequestID),
                    szString = _sim.ReadString(szState),
                };
                _messages.Add(() => OnRecvSystemState?.Invoke(this, message));
            }
        }

        /// <summary>Gives a client data area id the name the area is known by (its entry in the state).</summary>
        public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                _clientAreas[IdOf(ClientDataID)] = (szClientDataName ?? "").Trim();
            }
        }

        /// <summary>Appends a span of an area's bytes (offset, size in bytes) to a client data definition.</summary>
        public void AddToClientDataDefinition(Enum dwDefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                DefinitionOf(_clientDefinitions, dwDefineID).Add(new ClientDatum(dwOffset, dwSizeOrType));
            }
        }

        /// <summary>Empties a client data definition; the registered struct type stays.</summary>
        public void ClearClientDataDefinition(Enum dwDefineID)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                DefinitionOf(_clientDefinitions, dwDefineID).Clear();
            }
        }

        /// <summary>
        /// Asks for a client data definition's bytes of an area through OnRecvClientData: ONCE on the
        /// next ReceiveMessage, ON_SET whenever the area's content in the state changes.
        /// </summary>
        public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                if (!_clientAreas.TryGetValue(IdOf(ClientDataID), out string area))
                {
                    QueueException(ExceptionUnknownId, 1);
                    return;
                }

                var definition = FindDefinition(_clientDefinitions, DefineID, 3);
                if (definition != null)
                {
                    var request = new Request(RequestKind.Client, IdOf(RequestID), definition, area,
                        Period == SIMCONNECT_CLIENT_DATA_PERIOD.ONCE ? RequestPeriod.Once : RequestPeriod.OnSet,
                        origin, interval, limit, (Flags & SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED) != 0,
                        DateTime.UtcNow, _receiveCalls);
                    if (request.Period == RequestPeriod.OnSet)
                    {
                        request.LastBytes = ClientBytes(request);
                    }
                    AddRequest(request);
                }
            }
        }

        /// <summary>
        /// Delivers what is due, on this thread: the open message on the first call, then, with the
        /// state file read again if it changed, queued messages, changed system events, facility and
        /// jetway answers and the data requests that are due. When the state file is gone the simulator has quit: OnRecvQuit is
        /// raised once and every later call throws a COMException.
        /// </summary>
        public void ReceiveMessage()
        {
            var deliveries = new List<Action>();
            lock (SimulatorState.Sync)
            {
                Begin();
                if (!_openSent)
                {
                    _openSent = true;
                    var open = OpenMessage();
                    deliveries.Add(() => OnRecvOpen?.Invoke(this, open));
                }

                if (!_sim.Refresh())
                {
                    _closed = true;
                    _sim.Connections.Remove(this);
                    _messages.Clear();
                    _requests.Clear();
                    _stateAnswers.Clear();
                    var quit = new SIMCONNECT_RECV();
                    deliveries.Add(() => OnRecvQuit?.Invoke(this, quit));
                }
                else
                {
                    QueueSystemEvents();
                    deliveries.AddRange(_messages);
                    _messages.Clear();
                    foreach (var answer in _stateAnswers)
                    {
                        deliveries.AddRange(answer());
                    }
                    _stateAnswers.Clear();
                    AnswerRequests(deliveries);
                    _receiveCalls++;
                }
            }

            // Handlers run outside the lock, so they may call back into this connection. If one
            // throws, the messages after it stay queued for the next call.
            int next = 0;
            try
            {
                for (; next < deliveries.Count; next++)
                {
                    deliveries[next]();
                }
            }
            finally
            {
                if (next + 1 < deliveries.Count)
                {
                    lock (SimulatorState.Sync)
                    {
                        if (!_closed && !_disposed)
                        {
                            _messages.InsertRange(0, deliveries.Skip(next + 1));
                        }
                    }
                }
            }
        }

        /// <summary>Counts the call and refuses it on a disposed or closed connection.</summary>
        private void Begin()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SimConnect));
            }
            if (_closed)
            {
                throw new COMException("The simulator has closed the connection.", ClosedHResult);
            }
            _sendId++;
        }

        /// <summary>The open message: the state's application name (or this stand-in's) and version.</summary>
        private SIMCONNECT_RECV_OPEN OpenMessage()
        {
            string name = _sim.ReadString(ApplicationNameVariable);
            uint[] version = new uint[4];
            string[] parts = _sim.ReadString(ApplicationVersionVariable).Split('.');
            for (int i = 0; i < version.Length && i < parts.Length; i++)
            {
                uint.TryParse(parts[i].Trim(), out version[i]);
            }

            return new SIMCONNECT_RECV_OPEN
            {
                szApplicationName = name.Length > 0 ? name : "SimConnect stand-in",
                dwApplicationVersionMajor = version[0],
                dwApplicationVersionMinor = version[1],
                dwApplicationBuildMajor = version[2],
                dwApplicationBuildMinor = version[3],
            };
        }

        /// <summary>Queues an exception message for the current call.</summary>
        private void QueueException(uint exception, uint index)
        {
            var message = new SIMCONNECT_RECV_EXCEPTION { dwException = exception, dwSendID = _sendId, dwIndex = index };
            _messages.Add(() => OnRecvException?.Invoke(this, message));
        }

        /// <summary>Queues a transmitted simulator event under each of this connection's client ids that listen for it.</summary>
        private void QueueClientEvent(string name, uint data)
        {
            foreach (var mapped in _mappedEvents)
            {
                if (string.Equals(mapped.Value, name, StringComparison.OrdinalIgnoreCase) &&
                    _groups.Values.Any(events => events.Contains(mapped.Key)))
                {
                    var message = new SIMCONNECT_RECV_EVENT { uEventID = mapped.Key, dwData = data };
                    _messages.Add(() => OnRecvEvent?.Invoke(this, message));
                }
            }
        }

        /// <summary>Queues the subscribed system events whose state value changed since last seen.</summary>
        private void QueueSystemEvents()
        {
            foreach (var subscription in _systemEvents)
            {
                object value = _sim.Get(subscription.Name);
                if (Equals(value, subscription.LastValue))
                {
                    continue;
                }

                subscription.LastValue = value;
                if (value is string file)
                {
                    var message = new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = subscription.EventId, szFileName = file };
                    _messages.Add(() => OnRecvEventFilename?.Invoke(this, message));
                }
                else if (value is double number)
                {
                    var message = new SIMCONNECT_RECV_EVENT { uEventID = subscription.EventId, dwData = unchecked((uint)(long)number) };
                    _messages.Add(() => OnRecvEvent?.Invoke(this, message));
                }
            }
        }

        /// <summary>Adds a request: one-shot requests queue up, a periodic one replaces the one with its id.</summary>
        private void AddRequest(Request request)
        {
            bool client = request.Kind == RequestKind.Client;
            int existing = _requests.FindIndex(r => r.Period != RequestPeriod.Once && (r.Kind == RequestKind.Client) == client && r.RequestId == request.RequestId);
            if (existing >= 0)
            {
                if (request.Period != RequestPeriod.Once && _requests[existing].SameAs(request))
                {
                    return;
                }
                _requests.RemoveAt(existing);
            }
            _requests.Add(request);
        }

        /// <summary>Builds the answers of the requests that are due and drops the ones that are done.</summary>
        private void AnswerRequests(List<Action> deliveries)
        {
            DateTime now = DateTime.UtcNow;
            foreach (Request request in _requests.ToList())
            {
                long period = request.Period switch
                {
                    RequestPeriod.Second => (long)(now - request.Start).TotalSeconds,
                    RequestPeriod.Frame => _receiveCalls - request.StartCall,
                    _ => 0,
                };
                if (request.Period == RequestPeriod.OnSet)
                {
                    byte[] current = ClientBytes(request);
                    if (current.SequenceEqual(request.LastBytes))
                    {
                        continue;
                    }
                    request.LastBytes = current;
                }
                else if (period < request.Origin ||
                    (request.LastPeriod.HasValue && period - request.LastPeriod.Value <= request.Interval))
                {
                    continue;
                }

                request.LastPeriod = period;
                request.Sent++;
                if (request.Period == RequestPeriod.Once || (request.Limit != 0 && request.Sent >= request.Limit))
                {
                    _requests.Remove(request);
                }
                deliveries.Add(Answer(request));
            }
        }

        /// <summary>Builds one answer from the state as it is now.</summary>
        private Action Answer(Request request)
        {
            if (request.Kind == RequestKind.Client)
            {
                byte[] clientBytes = ClientBytes(request);
                var clientMessage = new SIMCONNECT_RECV_CLIENT_DATA
                {
                    dwSize = (uint)clientBytes.Length,
                    dwRequestID = request.RequestId,
                    dwDefineID = request.DefineId,
                    dwData = new[] { BytesToStruct(clientBytes, request.StructType) },
                };
                return () => OnRecvClientData?.Invoke(this, clientMessage);
            }

            byte[] bytes = new byte[request.Datums.Sum(d => d.Size)];
            int offset = 0;
            foreach (Datum datum in request.Datums)
            {
                datum.Encode(_sim, bytes, offset);
                offset += datum.Size;
            }

            if (request.Kind == RequestKind.ByType)
            {
                var byType = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
                {
                    dwSize = (uint)bytes.Length,
                    dwRequestID = request.RequestId,
                    dwData = new[] { BytesToStruct(bytes, request.StructType) },
                };
                return () => OnRecvSimobjectDataBytype?.Invoke(this, byType);
            }

            var message = new SIMCONNECT_RECV_SIMOBJECT_DATA
            {
                dwSize = (uint)bytes.Length,
                dwRequestID = request.RequestId,
                dwData = new[] { BytesToStruct(bytes, request.StructType) },
            };
            return () => OnRecvSimobjectData?.Invoke(this, message);
        }

        /// <summary>The bytes a client data request's definition selects from its area, zeros past the area's end.</summary>
        private byte[] ClientBytes(Request request)
        {
            byte[] area = _sim.ReadBytes(request.AreaName);
            var bytes = new List<byte>();
            foreach (ClientDatum span in request.ClientDatums)
            {
                for (long i = span.Offset; i < (long)span.Offset + span.Size; i++)
                {
                    bytes.Add(i < area.Length ? area[i] : (byte)0);
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Marshals a data block into the registered type: a struct or class laid out sequentially,
        /// a primitive read from the block's start, or the raw bytes when nothing is registered or
        /// the type cannot be marshalled (the block then arrives undecoded).
        /// </summary>
        private static object BytesToStruct(byte[] bytes, Type type)
        {
            if (type == null)
            {
                return bytes;
            }

            try
            {
                return MarshalBlock(bytes, type);
            }
            catch (ArgumentException)
            {
                return bytes;
            }
        }

        /// <summary>The marshalling of BytesToStruct, over a zero-padded copy of the block.</summary>
        private static object MarshalBlock(byte[] bytes, Type type)
        {
            int size = Math.Max(bytes.Length, type == typeof(string) ? 1 : Marshal.SizeOf(type));
            byte[] buffer = new byte[size + 1];
            Array.Copy(bytes, buffer, bytes.Length);
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                IntPtr pointer = handle.AddrOfPinnedObject();
                if (type == typeof(string))
                {
                    return Marshal.PtrToStringAnsi(pointer);
                }
                if (type == typeof(bool))
                {
                    return bytes.Any(b => b != 0);
                }
                return Marshal.PtrToStructure(pointer, type);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>Lays a struct out as bytes, padded with zeros to at least minimumSize.</summary>
        private static byte[] StructToBytes(object value, int minimumSize)
        {
            int size = Marshal.SizeOf(value.GetType());
            byte[] buffer = new byte[Math.Max(size, minimumSize)];
            IntPtr pointer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, pointer, false);
                Marshal.Copy(pointer, buffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
            return buffer;
        }

        /// <summary>The numeric id behind an enum value, as the protocol carries it.</summary>
        private static uint IdOf(Enum id)
        {
            return id.GetTypeCode() == TypeCode.UInt64
                ? unchecked((uint)Convert.ToUInt64(id))
                : unchecked((uint)Convert.ToInt64(id));
        }

        /// <summary>The definition with an id, created empty when first named.</summary>
        private static Definition<T> DefinitionOf<T>(Dictionary<uint, Definition<T>> definitions, Enum id)
        {
            uint key = IdOf(id);
            if (!definitions.TryGetValue(key, out var definition))
            {
                definitions[key] = definition = new Definition<T>(key);
            }
            return definition;
        }

        /// <summary>A definition that holds at least one item, or null after queueing an exception for the argument at index.</summary>
        private Definition<T> FindDefinition<T>(Dictionary<uint, Definition<T>> definitions, Enum id, uint index)
        {
            if (definitions.TryGetValue(IdOf(id), out var definition) && definition.Items.Count > 0)
            {
                return definition;
            }
            QueueException(ExceptionUnknownId, index);
            return null;
        }

        /// <summary>A data definition's items and registered type; Version moves on every change.</summary>
        private sealed class Definition<T>
        {
            public Definition(uint id)
            {
                Id = id;
            }

            public uint Id { get; }
            public List<T> Items { get; private set; } = new List<T>();
            public Type StructType { get; private set; }
            public long Version { get; private set; }

            // Items is replaced rather than changed, so requests keep the list they were made with.
            public void Add(T item)
            {
                Items = new List<T>(Items) { item };
                Version++;
            }

            public void Clear()
            {
                Items = new List<T>();
                Version++;
            }

            public void SetStruct(Type type)
            {
                StructType = type;
                Version++;
            }
        }

        /// <summary>One simulation variable of a data definition and its place in the data block.</summary>
        private sealed class Datum
        {
            public Datum(string name, string units, SIMCONNECT_DATATYPE type)
            {
                Name = name;
                Units = units;
                Type = type;
            }

            public string Name { get; }
            /// <summary>The unit the client reads and writes the variable in.</summary>
            public string Units { get; }
            public SIMCONNECT_DATATYPE Type { get; }

            public int Size => Type switch
            {
                SIMCONNECT_DATATYPE.INT32 => 4,
                SIMCONNECT_DATATYPE.STRING8 => 8,
                SIMCONNECT_DATATYPE.STRING256 => 256,
                _ => 8,
            };

            /// <summary>Writes the variable's value from the state into the block at offset.</summary>
            public void Encode(SimulatorState sim, byte[] block, int offset)
            {
                switch (Type)
                {
                    case SIMCONNECT_DATATYPE.INT32:
                        double number = sim.ReadNumber(Name, Units);
                        int whole = double.IsNaN(number) ? 0 : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(number)));
                        BitConverter.GetBytes(whole).CopyTo(block, offset);
                        break;
                    case SIMCONNECT_DATATYPE.STRING8:
                    case SIMCONNECT_DATATYPE.STRING256:
                        IntPtr text = Marshal.StringToHGlobalAnsi(sim.ReadString(Name, Units));
                        try
                        {
                            for (int i = 0; i < Size - 1; i++)
                            {
                                byte b = Marshal.ReadByte(text, i);
                                if (b == 0)
                                {
                                    break;
                                }
                                block[offset + i] = b;
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(text);
                        }
                        break;
                    default:
                        BitConverter.GetBytes(sim.ReadNumber(Name, Units)).CopyTo(block, offset);
                        break;
                }
            }

            /// <summary>Reads the variable's value (double or string) back from the block at offset.</summary>
            public object Decode(byte[] block, int offset)
            {
                switch (Type)
                {
                    case SIMCONNECT_DATATYPE.INT32:
                        return (double)BitConverter.ToInt32(block, offset);
                    case SIMCONNECT_DATATYPE.STRING8:
                    case SIMCONNECT_DATATYPE.STRING256:
                        byte[] text = new byte[Size + 1];
                        Array.Copy(block, offset, text, 0, Math.Min(Size, block.Length - offset));
                        var handle = GCHandle.Alloc(text, GCHandleType.Pinned);
                        try
                        {
                            return Marshal.PtrToStringAnsi(handle.AddrOfPinnedObject());
                        }
                        finally
                        {
                            handle.Free();
                        }
                    default:
                        return BitConverter.ToDouble(block, offset);
                }
            }
        }

        /// <summary>One span of a client data area: offset and size in bytes.</summary>
        private sealed class ClientDatum
        {
            public ClientDatum(uint offset, uint size)
            {
                Offset = offset;
                Size = size;
            }

            public uint Offset { get; }
            public uint Size { get; }
        }

        /// <summary>A system event subscription and the state value it last reported.</summary>
        private sealed class SystemEventSubscription
        {
            public SystemEventSubscription(uint eventId, string name, object lastValue)
            {
                EventId = eventId;
                Name = name;
                LastValue = lastValue;
            }

            public uint EventId { get; }
            public string Name { get; }
            public object LastValue { get; set; }
        }

        private enum RequestKind
        {
            SimObject,
            ByType,
            Client,
        }

        private enum RequestPeriod
        {
            Once,
            Frame,
            Second,
            OnSet,
        }

        /// <summary>
        /// One data request with the definition as it stood when it was made, and its schedule:
        /// the period index it last answered in and how many answers it sent.
        /// </summary>
        private sealed class Request
        {
            public Request(RequestKind kind, uint requestId, object definition, string areaName, RequestPeriod period,
                uint origin, uint interval, uint limit, bool changedOnly, DateTime start, long startCall)
            {
                Kind = kind;
                RequestId = requestId;
                AreaName = areaName;
                Period = period;
                Origin = origin;
                Interval = interval;
                Limit = limit;
                ChangedOnly = changedOnly;
                Start = start;
                StartCall = startCall;
                if (definition is Definition<Datum> data)
                {
                    DefineId = data.Id;
                    Datums = data.Items;
                    StructType = data.StructType;
                    DefinitionVersion = data.Version;
                }
                else if (definition is Definition<ClientDatum> client)
                {
                    DefineId = client.Id;
                    ClientDatums = client.Items;
                    StructType = client.StructType;
                    DefinitionVersion = client.Version;
                }
            }

            public RequestKind Kind { get; }
            public uint RequestId { get; }
            public uint DefineId { get; }
            public List<Datum> Datums { get; }
            public List<ClientDatum> ClientDatums { get; }
            public Type StructType { get; }
            public long DefinitionVersion { get; }
            public string AreaName { get; }
            public RequestPeriod Period { get; }
            public uint Origin { get; }
            public uint Interval { get; }
            public uint Limit { get; }
            public bool ChangedOnly { get; }
            public DateTime Start { get; }
            public long StartCall { get; }
            public long? LastPeriod { get; set; }
            public uint Sent { get; set; }
            public byte[] LastBytes { get; set; }

            /// <summary>True when a repeated request asks for exactly what this one already does.</summary>
            public bool SameAs(Request other)
            {
                return Kind == other.Kind && DefineId == other.DefineId && DefinitionVersion == other.DefinitionVersion &&
                    string.Equals(AreaName, other.AreaName, StringComparison.Ordinal) && Period == other.Period &&
                    Origin == other.Origin && Interval == other.Interval && Limit == other.Limit && ChangedOnly == other.ChangedOnly;
            }
        }
    }
}
