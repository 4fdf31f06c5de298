/*
 * On-demand reads and commands on a SimConnect session for callers outside the poll loop (the
 * GSX jetway cleanup after boarding and the final loadsheet). IssueVarsForIdent asks once for the
 * variables of one group; the answers arrive through the session's object-data event while the
 * caller pumps the session with ProcessSimConnectMessages, and land in VarValues, one slot per
 * variable, NaN until a value has come in. SendCommand fires a named simulator event, mapping the
 * name to a client event id the first time that session sees it.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The simulation variables of each group, in slot order: a group's definition ids run from
        /// its own id up, one per variable.
        /// </summary>
        private static readonly Dictionary<eSimConnectDefinition, string[]> SimConnectVariableGroups =
            new Dictionary<eSimConnectDefinition, string[]>
            {
                [eSimConnectDefinition.VARS_GSX_MENU] = new[] { "L:FSDT_GSX_LEVEL_DOCKED_L" }
            };

        /// <summary>The latest value of every variable of each group that has been asked for; NaN until answered.</summary>
        internal static readonly ConcurrentDictionary<eSimConnectDefinition, double[]> VarValues =
            new ConcurrentDictionary<eSimConnectDefinition, double[]>();

        /// <summary>Guards the per-session bookkeeping below.</summary>
        private static readonly object _simConnectCommandLock = new object();

        /// <summary>The session the group definitions and the answer handler are set up on.</summary>
        private static SimConnect? _varGroupConnection;

        /// <summary>Groups already defined on that session.</summary>
        private static readonly HashSet<eSimConnectDefinition> _definedVarGroups = new HashSet<eSimConnectDefinition>();

        /// <summary>The session the command events are mapped on, and the client event id of each command name.</summary>
        private static SimConnect? _commandEventConnection;
        private static readonly Dictionary<string, Events> _commandEventIds = new Dictionary<string, Events>(StringComparer.Ordinal);

        /// <summary>First client event id for mapped commands ("SC" tag), clear of every fixed event id.</summary>
        private const uint FirstCommandEventId = 0x53430000;

        /// <summary>
        /// Asks the session once for every variable of the group. The group's definitions and the
        /// answer handler are set up on first use of the session; the answers arrive on a later
        /// ReceiveMessage (see ProcessSimConnectMessages).
        /// </summary>
        internal static void IssueVarsForIdent(eSimConnectDefinition group, SimConnect simConnect)
        {
            if (simConnect == null || !SimConnectVariableGroups.TryGetValue(group, out string[]? names))
            {
                return;
            }

            VarValues.GetOrAdd(group, _ => Enumerable.Repeat(double.NaN, names.Length).ToArray());
            lock (_simConnectLifecycleLock)
            {
                lock (_simConnectCommandLock)
                {
                    if (!ReferenceEquals(_varGroupConnection, simConnect))
                    {
                        _varGroupConnection = simConnect;
                        _definedVarGroups.Clear();
                        simConnect.OnRecvSimobjectData += SimConnect_OnRecvVarGroupData;
                    }

                    if (_definedVarGroups.Add(group))
                    {
                        for (int i = 0; i < names.Length; i++)
                        {
                            var definition = (eSimConnectDefinition)((int)group + 1 + i);
                            simConnect.AddToDataDefinition(definition, names[i], "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            simConnect.RegisterDataDefineStruct<double>(definition);
                        }
                    }
                }

                for (int i = 0; i < names.Length; i++)
                {
                    var definition = (eSimConnectDefinition)((int)group + 1 + i);
                    simConnect.RequestDataOnSimObject(definition, definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
            }
        }

        /// <summary>Stores an answer to a group request in its group's slot.</summary>
        private static void SimConnect_OnRecvVarGroupData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            if (data?.dwData == null || data.dwData.Length == 0 || data.dwData[0] is not double value)
            {
                return;
            }

            foreach (var group in SimConnectVariableGroups)
            {
                long slot = (long)data.dwRequestID - ((long)group.Key + 1);
                if (slot >= 0 && slot < group.Value.Length && VarValues.TryGetValue(group.Key, out double[]? values))
                {
                    values[slot] = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Fires the simulator event named by command on the session. The name is mapped to a
        /// client event id the first time this session sends it.
        /// </summary>
        internal static void SendCommand(string command, SimConnect simConnect)
        {
            if (simConnect == null || string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            lock (_simConnectLifecycleLock)
            {
                Events eventId;
                lock (_simConnectCommandLock)
                {
                    if (!ReferenceEquals(_commandEventConnection, simConnect))
                    {
                        _commandEventConnection = simConnect;
                        _commandEventIds.Clear();
                    }

                    if (!_commandEventIds.TryGetValue(command, out eventId))
                    {
                        eventId = (Events)(int)(FirstCommandEventId + (uint)_commandEventIds.Count);
                        simConnect.MapClientEventToSimEvent(eventId, command);
                        _commandEventIds[command] = eventId;
                    }
                }

                simConnect.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    eventId,
                    0,
                    SimConnectEventPriority.Highest,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
        }
    }
}
