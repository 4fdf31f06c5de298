/*
 * Pushes fuel and zero-fuel-weight targets into the simulator for several aircraft, and explains a
 * missing aircraft data broadcast by inspecting that aircraft's options file. Each public setter
 * hands its Core method to SimOperationRecovery.Execute. Each Core method does one of three
 * things: writes a SimConnect data definition (a tank variable or an L: variable), transmits a
 * mapped client event, or invokes CallCommBusEvent by reflection through SendIniCommBusEvent.
 * SimConnect calls run under _simConnectLifecycleLock, and per-route locks (_bbs757FuelLVarLock,
 * _iniZfwLock, _iniCommBusLock) serialise each route. The diagnostic half gathers package-name
 * candidates from the aircraft identity snapshot and expands them into possible options-file
 * paths. It then reads the [SDK] section of the first file that exists and turns the result into a
 * warning or a status object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Sets the fuel level for a specific fuel tank.
        /// </summary>
        /// <param name="tank">The fuel tank to set.</param>
        /// <param name="quantityInKg">The quantity of fuel in kilograms.</param>
        public static void SetFuelQuantityCore(Data.FuelTank tank, double quantityInKg)
        {
            // Resolves the simulator variable that the single-field data definition below will
            // carry for this tank.
            string fuelTankSim = MapFuelTankToSimVar(tank);

            // Negative requests become 0. When the tank has a known positive capacity, the value
            // is also capped at it: capacity 5000 with a request of 6200 gives 5000, and a request
            // of -20 gives 0. Capacity is compared directly with the kilogram value. A tank
            // missing from FuelTanksStatus, or one with zero capacity, is only floored.
            double quantity = Math.Max(0, quantityInKg);
            if (Data.FuelTanksStatus.TryGetValue(tank, out FuelStatus fuelStatus) && fuelStatus.Capacity > 0)
            {
                quantity = Math.Min(quantity, fuelStatus.Capacity);
            }

            // Conversion: 0.8 kg/L and 3.78541 L/gal
            double gallons = quantity / 0.8 / 3.78541; 

            // The gallons value above, traced: 800 kg divided by 0.8 gives 1000 L, and dividing by
            // 3.78541 gives about 264.17 gal, which is what the simulator receives.
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    // AddToDataDefinition appends to an existing definition, so clearing first
                    // keeps FuelSetSingleTank down to this one tank variable. Without it, calls
                    // for different tanks would stack fields and the single double sent below
                    // would no longer match the definition.
                    _simConnect.ClearDataDefinition(Definitions.FuelSetSingleTank);
                }

                // Add fuel tank level in gallons
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(
                        Definitions.FuelSetSingleTank,
                        fuelTankSim,
                        "gallons",
                        SIMCONNECT_DATATYPE.FLOAT64,
                        0.0f,
                        SimConnect.SIMCONNECT_UNUSED
                    );
                }

                lock (_simConnectLifecycleLock)
                {
                    // Registers the definition as one double so SetDataOnSimObject can marshal the
                    // gallons value directly.
                    _simConnect.RegisterDataDefineStruct<double>(Definitions.FuelSetSingleTank);
                }

                // Send fuel quantity to simulator
                lock (_simConnectLifecycleLock)
                {
                    // Writes to the user aircraft only; the float64 gallons value fills the one
                    // field defined above.
                    _simConnect.SetDataOnSimObject(
                        Definitions.FuelSetSingleTank,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        gallons
                    );
                }

                Log.WriteLog($"Set {tank} fuel to {gallons} gallons ({quantity} kg)");
                // The cached level is updated only after the write returns without throwing, and
                // it records the clamped kilograms, not the gallons.
                Data.FuelTanksStatus[tank].Level = quantity;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to set fuel quantity for {tank}: {ex.Message}");
                Log.WriteLog($"Failed to set fuel quantity for {tank}: {ex.Message}");
                // Rethrows after logging so the caller still sees the original exception.
                throw;
            }
        }

        /// <summary>
        /// Sets the required MSFS fuel value for BlueBird's 757 L:vars.
        /// This is a total fuel target, not an individual tank target.
        /// </summary>
        /// <param name="quantityInKg">Target fuel in kilograms.</param>
        public static void SetBbs757FuelQuantity(double quantityInKg)
        {
            // All public setters in this file follow this pattern: the Core method runs inside
            // SimOperationRecovery.Execute rather than being called directly.
            SimOperationRecovery.Execute(() => SetBbs757FuelQuantityCore(quantityInKg));
        }


        /// <summary>
        /// Sends one total-fuel target in pounds through a single L: variable rather than through
        /// per-tank simulator variables.
        /// </summary>
        public static void SetBbs757FuelQuantityCore(double quantityInKg)
        {
            // NaN, infinities and negative values are rejected before any unit conversion or
            // SimConnect call.
            if (!double.IsFinite(quantityInKg) || quantityInKg < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantityInKg), "BlueBird 757 fuel must be zero or greater.");
            }

            double quantityInLb = quantityInKg * KgToLb;
            // A finite but huge kilogram value can still overflow to infinity when multiplied by
            // KgToLb, so the product is checked again before it reaches the simulator.
            if (!double.IsFinite(quantityInLb))
            {
                throw new ArgumentOutOfRangeException(nameof(quantityInKg), "BlueBird 757 fuel target is too large.");
            }

            // Lock order is the lifecycle lock first, then _bbs757FuelLVarLock. The inner
            // lifecycle locks below re-enter a monitor this thread already holds, which C# lock
            // allows.
            lock (_simConnectLifecycleLock)
            {
                lock (_bbs757FuelLVarLock)
                {
                    // Checked while holding the lifecycle lock, so a missing connection raises
                    // InvalidOperationException instead of a NullReferenceException on the first
                    // SimConnect call.
                    if (_simConnect == null)
                    {
                        throw new InvalidOperationException("SimConnect is not connected.");
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        // Same clear, add, register and set sequence as the tank setter, using its
                        // own definition id so the two setters never share a definition layout.
                        _simConnect.ClearDataDefinition(Definitions.Bbs757FuelLVarSet);
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        _simConnect.AddToDataDefinition(
                            Definitions.Bbs757FuelLVarSet,
                            "L:BBS_LANRONOR_SET_TOTAL_FUEL_LBS",
                            "number",
                            SIMCONNECT_DATATYPE.FLOAT64,
                            0.0f,
                            SimConnect.SIMCONNECT_UNUSED);
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        _simConnect.RegisterDataDefineStruct<double>(Definitions.Bbs757FuelLVarSet);
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        _simConnect.SetDataOnSimObject(
                            Definitions.Bbs757FuelLVarSet,
                            SimConnect.SIMCONNECT_OBJECT_ID_USER,
                            SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                            quantityInLb);
                    }
                }
            }

            // Logged after both locks are released; F1 formatting rounds only the log text, not
            // the value that was sent.
            Log.WriteLog($"[BlueBird 757 Fuel] Sent total target {quantityInLb:F1} lb ({quantityInKg:F1} kg).");
        }

        /// <summary>
        /// iniBuilds A350-compatible entry point. The A350 and A340 share the
        /// same iniBuilds W&amp;B event model.
        /// </summary>
        /// <param name="zeroFuelWeightKg">Target zero-fuel weight in KG.</param>
        public static void SetIniA350ZeroFuelWeightKg(double zeroFuelWeightKg)
        {
            // Pure pass-through; validation, locking and recovery all happen in
            // SetIniZeroFuelWeightKg and its Core method.
            SetIniZeroFuelWeightKg(zeroFuelWeightKg);
        }

/// <summary>
        /// Sends zero-fuel weight through iniBuilds' A340/A350 W&amp;B event.
        /// </summary>
        /// <param name="zeroFuelWeightKg">Target zero-fuel weight in KG.</param>
        public static void SetIniZeroFuelWeightKg(double zeroFuelWeightKg)
        {
            SimOperationRecovery.Execute(() => SetIniZeroFuelWeightKgCore(zeroFuelWeightKg));
        }


        /// <summary>
        /// Transmits the zero-fuel weight as the event's uint data argument, so the target arrives
        /// as whole kilograms.
        /// </summary>
        public static void SetIniZeroFuelWeightKgCore(double zeroFuelWeightKg)
        {
            // Zero and negative weights are rejected, unlike in the fuel setters. The upper bound
            // keeps the later uint cast in range; for example, 4294967296 kg is refused.
            if (!double.IsFinite(zeroFuelWeightKg) ||
                zeroFuelWeightKg <= 0 ||
                zeroFuelWeightKg > uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(zeroFuelWeightKg));
            }

            // Same lock nesting as the L: variable fuel path, with _iniZfwLock serialising
            // zero-fuel-weight sends.
            lock (_simConnectLifecycleLock)
            {
                lock (_iniZfwLock)
                {
                    if (_simConnect == null)
                    {
                        throw new InvalidOperationException("SimConnect is not connected.");
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        // The client event is mapped again on every call before transmitting,
                        // always with the same id and event name.
                        _simConnect.MapClientEventToSimEvent(
                            Events.INIB_SET_ZFW,
                            "INIB.SET_ZFW");
                    }

                    lock (_simConnectLifecycleLock)
                    {
                        // Math.Round uses banker's rounding by default, so 61234.5 kg is sent as
                        // 61234 and 61235.5 kg as 61236.
                        _simConnect.TransmitClientEvent(
                            SimConnect.SIMCONNECT_OBJECT_ID_USER,
                            Events.INIB_SET_ZFW,
                            (uint)Math.Round(zeroFuelWeightKg),
                            Groups.ELDADEX_NG3_EVENTS,
                            SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    }
                }
            }
            Log.WriteLog(
                $"[iniBuilds Payload] Sent INIB.SET_ZFW target " +
                $"{zeroFuelWeightKg:F1} kg.");
        }
        /// <summary>
        /// Broadcasts the kilogram fuel quantity through iniBuilds'
        /// INIB.SET_FUEL event.
        /// </summary>
        /// <param name="quantityInKg">Requested fuel quantity in kilograms.</param>
        public static void SetIniFuelQuantity(double quantityInKg)
        {
            SimOperationRecovery.Execute(() => SetIniFuelQuantityCore(quantityInKg));
        }


        /// <summary>
        /// Sends fuel as whole kilograms in the data argument of a mapped event, after adding that
        /// event to the INI_EVENTS notification group as non-maskable.
        /// </summary>
        public static void SetIniFuelQuantityCore(double quantityInKg)
        {
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.MapClientEventToSimEvent(Events.INIB_SET_FUEL, "INIB.SET_FUEL");
                }

                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddClientEventToNotificationGroup(
                        Groups.INI_EVENTS,
                        Events.INIB_SET_FUEL,
                        false);
                }

                lock (_simConnectLifecycleLock)
                {
                    // The kilogram figure is rounded with default banker's rounding before the
                    // uint cast, so 1500.5 becomes 1500.
                    _simConnect.TransmitClientEvent(
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        Events.INIB_SET_FUEL,
                        (uint)Math.Round(quantityInKg),
                        Groups.INI_EVENTS,
                        SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                }

                Log.WriteLog($"Sent INIB.SET_FUEL event with {quantityInKg} kg");
            }
            catch (Exception ex)
            {
                // Logs the message and rethrows the original exception unchanged.
                Log.WriteLog("Failed to send INIB.SET_FUEL: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Public entry for the RefuelEvent route; runs the Core method inside
        /// SimOperationRecovery.Execute.
        /// </summary>
        public static void SetIniA380FuelQuantity(double quantityInKg)
        {
            SimOperationRecovery.Execute(() => SetIniA380FuelQuantityCore(quantityInKg));
        }


        /// <summary>
        /// Sends the fuel target as a JSON string over the comm bus rather than through a
        /// SimConnect variable or client event.
        /// </summary>
        public static void SetIniA380FuelQuantityCore(double quantityInKg)
        {
            if (!double.IsFinite(quantityInKg) || quantityInKg < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantityInKg), "iniBuilds A380 fuel must be zero or greater.");
            }

            // Rounds half away from zero, unlike the client-event paths, so 12345.5 kg becomes
            // 12346.
            int quantityInWholeKg = (int)Math.Round(quantityInKg, MidpointRounding.AwayFromZero);
            // Serialises an anonymous object, producing for example
            // {"EventName":0,"FuelAmount":12346}; the property names and their order come from the
            // anonymous type.
            string payload = JsonConvert.SerializeObject(
                new { EventName = 0, FuelAmount = quantityInWholeKg });
            // The JSON text itself is the payload object, so SendIniCommBusEvent can use either
            // the object or the string overload of CallCommBusEvent.
            SendIniCommBusFuelEvent(
                "RefuelEvent",
                payload,
                "iniBuilds A380");
        }

        /// <summary>
        /// Submits the iniBuilds/Synaptic A220 kilogram fuel
        /// transaction: {"fuelAmountInKg": n}. SimConnect reserves this receiver's
        /// enlarged fixed packet, so the JSON is placed at the start of a
        /// 32-byte buffer and the remaining bytes are padded with 32s.
        /// </summary>
        /// <param name="quantityInKg">Requested fuel in whole kilograms.</param>
        public static void SetIniA220FuelQuantity(double quantityInKg)
        {
            SimOperationRecovery.Execute(() => SetIniA220FuelQuantityCore(quantityInKg));
        }


        /// <summary>
        /// Builds a fixed-size byte buffer around the JSON and sends it wrapped in
        /// IniA220CommBusPayload instead of as a string.
        /// </summary>
        public static void SetIniA220FuelQuantityCore(double quantityInKg)
        {
            if (!double.IsFinite(quantityInKg) || quantityInKg < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(quantityInKg),
                    "iniBuilds A220 fuel must be zero or greater.");
            }

            // Same half-away-from-zero rounding as the RefuelEvent path, so 12345.6 kg gives
            // 12346.
            int quantityInWholeKg = (int)Math.Round(quantityInKg, MidpointRounding.AwayFromZero);
            string payload = JsonConvert.SerializeObject(new { fuelAmountInKg = quantityInWholeKg });
            // The size limit is checked on UTF-8 bytes, not characters. For 12346 the JSON
            // {"fuelAmountInKg":12346} is 24 bytes.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            // Larger quantities add digits, so a payload longer than IniA220CommBusPayloadSize is
            // refused here rather than cut off.
            if (payloadBytes.Length > IniA220CommBusPayloadSize)
            {
                throw new InvalidOperationException(
                    $"iniBuilds A220 FuelEvent payload is {payloadBytes.Length} bytes; " +
                    $"the fixed CommBus payload can hold at most {IniA220CommBusPayloadSize} bytes.");
            }

            // Every byte is first filled with the value of IniA220CommBusPayloadSize itself, then
            // the JSON is copied over the start. With the 32-byte size the summary gives, the
            // 24-byte example leaves 8 trailing filler bytes.
            byte[] sendData = new byte[IniA220CommBusPayloadSize];
            Array.Fill(sendData, (byte)IniA220CommBusPayloadSize);
            Buffer.BlockCopy(
                payloadBytes,
                0,
                sendData,
                0,
                payloadBytes.Length);

            // The struct carries the buffer; because this payload is not a string, its marshalled
            // size is what is logged as marshalledPayloadSize.
            var commBusPayload = new IniA220CommBusPayload
            {
                Data = sendData
            };

            // Passes the struct as the data, the JSON as log text and the padded buffer for the
            // hex dump. The WASM broadcast name is tried first, with 2 as the fallback mask.
            SendIniCommBusEvent(
                "FuelEvent",
                commBusPayload,
                payload,
                sendData,
                "iniBuilds/Synaptic A220",
                "SIMCONNECT_COMM_BUS_BROADCAST_TO_WASM",
                2);
        }

        /// <summary>
        /// Adapter for string payloads: the same text serves as both data and log text, and its
        /// UTF-8 bytes feed the hex dump. The default broadcast name is tried first, with 11 as the
        /// fallback.
        /// </summary>
        private static void SendIniCommBusFuelEvent(
            string eventName,
            string payload,
            string aircraftLogName)
        {
            SendIniCommBusEvent(
                eventName,
                payload,
                payload,
                Encoding.UTF8.GetBytes(payload),
                aircraftLogName,
                "SIMCONNECT_COMM_BUS_BROADCAST_TO_DEFAULT",
                11);
        }

        /// <summary>
        /// Finds CallCommBusEvent on the loaded SimConnect type at run time and picks a broadcast
        /// value for it. It then logs a detailed dispatch record and invokes the method, all under
        /// _iniCommBusLock.
        /// </summary>
        private static void SendIniCommBusEvent(
            string eventName,
            object payloadData,
            string payloadText,
            byte[] payloadBytes,
            string aircraftLogName,
            string broadcastEnumName,
            int fallbackBroadcastMask)
        {
            try
            {
                lock (_iniCommBusLock)
                {
                    if (_simConnect == null)
                    {
                        throw new InvalidOperationException("SimConnect is not connected.");
                    }

                    // Keeps only public instance overloads named exactly CallCommBusEvent that
                    // take a string, some enum, and then an object or a string.
                    MethodInfo[] allOverloads = _simConnect
                        .GetType()
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(method =>
                        {
                            if (!method.Name.Equals("CallCommBusEvent", StringComparison.Ordinal))
                            {
                                return false;
                            }

                            ParameterInfo[] parameters = method.GetParameters();
                            return parameters.Length == 3 &&
                                parameters[0].ParameterType == typeof(string) &&
                                parameters[1].ParameterType.IsEnum &&
                                (parameters[2].ParameterType == typeof(object) ||
                                    parameters[2].ParameterType == typeof(string));
                        })
                        .ToArray();

                    // The object overload is preferred because it accepts both struct and string
                    // payloads.
                    MethodInfo callCommBusEvent = allOverloads.FirstOrDefault(method =>
                        method.GetParameters()[2].ParameterType == typeof(object));

                    // The string overload is a fallback used only for string payloads; a struct
                    // payload with no object overload ends in NotSupportedException.
                    if (callCommBusEvent is null && payloadData is string)
                    {
                        callCommBusEvent = allOverloads.FirstOrDefault(method =>
                            method.GetParameters()[2].ParameterType == typeof(string));
                    }

                    if (callCommBusEvent == null)
                    {
                        throw new NotSupportedException(
                            "The loaded Microsoft.FlightSimulator.SimConnect assembly does not " +
                            "expose CallCommBusEvent. Reference the current MSFS 2024 managed " +
                            "SimConnect assembly.");
                    }

                    ParameterInfo[] overloadParameters = callCommBusEvent.GetParameters();
                    Type broadcastType = overloadParameters[1].ParameterType;
                    object broadcastPoint;
                    if (broadcastType.IsEnum)
                    {
                        // If the broadcast enum defines the requested name, it is parsed by name.
                        // Otherwise the fallback number is converted to that enum type, so an
                        // assembly whose enum lacks the name still gets a value.
                        bool supportsCheckedBroadcast = Enum.GetNames(broadcastType)
                            .Any(name => name.Equals(
                                broadcastEnumName,
                                StringComparison.Ordinal));
                        broadcastPoint = supportsCheckedBroadcast
                            ? Enum.Parse(broadcastType, broadcastEnumName)
                            : Enum.ToObject(broadcastType, fallbackBroadcastMask);
                    }
                    else
                    {
                        broadcastPoint = Convert.ChangeType(
                            fallbackBroadcastMask,
                            broadcastType,
                            System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // The hex dump, method signature, assembly name, and broadcast name and number
                    // are built only for the log record below.
                    string payloadHex = Convert.ToHexString(payloadBytes);
                    string invokedMethod =
                        $"{callCommBusEvent.DeclaringType?.FullName}.{callCommBusEvent.Name}" +
                        $"({string.Join(", ", overloadParameters.Select(parameter => parameter.ParameterType.FullName))})";
                    string invokedAssembly =
                        callCommBusEvent.DeclaringType?.Assembly.FullName ?? "unknown";
                    // Enum.GetName returns null for a fallback number that matches no named
                    // member; in that case the enum's ToString text, which is the number, is used.
                    string broadcastName =
                        Enum.GetName(broadcastType, broadcastPoint) ??
                        broadcastPoint.ToString() ?? "unknown";
                    long broadcastValue = Convert.ToInt64(
                        broadcastPoint,
                        System.Globalization.CultureInfo.InvariantCulture);
                    // String payloads are reported by their UTF-8 byte count and other payloads by
                    // Marshal.SizeOf, which reflects the struct's marshalled layout.
                    int marshalledPayloadSize = payloadData is string
                        ? payloadBytes.Length
                        : Marshal.SizeOf(payloadData);
                    string preflightMessage =
                        $"[{aircraftLogName} CommBus Debug] Dispatching event='{eventName}', " +
                        $"payload={payloadText}, payloadChars={payloadText.Length}, " +
                        $"payloadBytes={payloadBytes.Length}, payloadHex={payloadHex}, " +
                        $"payloadRuntimeType={payloadData.GetType().FullName}, " +
                        $"marshalledPayloadSize={marshalledPayloadSize}, " +
                        $"managedDataParameterType={overloadParameters[2].ParameterType.FullName}, " +
                        $"broadcast={broadcastName} ({broadcastValue}), method={invokedMethod}, " +
                        $"assembly={invokedAssembly}, " +
                        $"thread={Environment.CurrentManagedThreadId}.";
                    Console.WriteLine(preflightMessage);
                    Log.WriteLog(preflightMessage);

                    // The stopwatch times only the managed call, not the logging around it.
                    var invocationTimer = System.Diagnostics.Stopwatch.StartNew();
                    // Arguments follow the overload's order: event name, broadcast value, payload.
                    callCommBusEvent.Invoke(
                        _simConnect,
                        new object[] { eventName, broadcastPoint, payloadData });
                    invocationTimer.Stop();
                    string returnMessage =
                        $"[{aircraftLogName} CommBus Debug] Managed CallCommBusEvent returned " +
                        $"without exception for event='{eventName}' after " +
                        $"{invocationTimer.Elapsed.TotalMilliseconds:F1} ms. " +
                        "This confirms local dispatch only; the API provides no receiver " +
                        "acknowledgement.";
                    Console.WriteLine(returnMessage);
                    Log.WriteLog(returnMessage);
                }

                // The success lines are written after the lock is released, and only when Invoke
                // returned normally.
                Console.WriteLine(
                    $"[{aircraftLogName}] Sent CommBus {eventName} payload: {payloadText}");
                Log.WriteLog(
                    $"[{aircraftLogName}] Sent CommBus {eventName} payload: {payloadText}");
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps any exception thrown inside CallCommBusEvent in
                // TargetInvocationException. The inner exception is logged and becomes the inner
                // exception of a new InvalidOperationException naming the aircraft and event.
                Exception actual = ex.InnerException ?? ex;
                Console.WriteLine(
                    $"[{aircraftLogName}] {eventName} failed: {actual.Message}");
                Log.WriteLog($"[{aircraftLogName}] {eventName} failed: {actual.Message}");
                throw new InvalidOperationException(
                    $"{aircraftLogName} {eventName} failed.", actual);
            }
            catch (Exception ex)
            {
                // Every other exception, including the not-connected and no-overload cases raised
                // above, is logged and rethrown unchanged.
                Console.WriteLine($"[{aircraftLogName}] {eventName} failed: {ex.Message}");
                Log.WriteLog($"[{aircraftLogName}] {eventName} failed: {ex.Message}");
                throw;
            }
        }

        // Local ELDADEX 737 SDK data broadcast helpers

        private static string CleanPathPart(string value)
        {
            // Null, empty and whitespace-only input all become an empty string.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // Strips outer whitespace, then double quotes, so a quoted C:\Games with spaces around
            // it becomes C:\Games; whitespace inside the quotes is kept.
            return value.Trim().Trim('"');
        }

        /// <summary>
        /// Adds a cleaned, non-blank value only if no existing entry matches it ignoring case, so
        /// the first spelling seen is kept and insertion order is preserved.
        /// </summary>
        private static void AddUniqueString(List<string> values, string value)
        {
            value = CleanPathPart(value);

            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!values.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Lazily yields each non-blank path segment after splitting on both slash kinds, so
        /// C:\A/B\\C gives C:, A, B and C; blank input yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitPathPartsForSearch(string value)
        {
            value = CleanPathPart(value);

            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            foreach (var part in value.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var clean = CleanPathPart(part);

                if (!string.IsNullOrWhiteSpace(clean))
                {
                    yield return clean;
                }
            }
        }

        /// <summary>
        /// Route ids are compared ordinally and case-sensitively. The first route accepts any value
        /// containing its maker token and 73 in any case. The second route requires the longer
        /// package prefix, and any other route matches nothing.
        /// </summary>
        private static bool MatchesEldadexOptionsPackage(string value, string route)
        {
            if (route == "eldadex_737")
            {
                return value.Contains("eldadex", StringComparison.OrdinalIgnoreCase) &&
                    value.Contains("73", StringComparison.OrdinalIgnoreCase);
            }

            return route == "eldadex_777" &&
                value.Contains("eldadex-aircraft-77", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects identity values that look like the active options package: the three name
        /// fields first, then every segment of seven path fields. Values are filtered by route and
        /// deduplicated, so the first entry is the most direct name found.
        /// </summary>
        private static List<string> GetEldadexPackageNameCandidates(string aircraft)
        {
            var identity = GetAircraftIdentitySnapshot();
            // Any aircraft id other than the second route's id, compared ignoring case, falls back
            // to the first route.
            string route = aircraft.Equals("eldadex_777", StringComparison.OrdinalIgnoreCase)
                ? "eldadex_777"
                : "eldadex_737";

            var candidates = new List<string>();

            AddCandidate(identity.PackageName);
            AddCandidate(identity.BasePackageName);
            AddCandidate(identity.SourceFolderName);

            // Path fields are split into segments because the package folder name can sit anywhere
            // inside a longer path.
            foreach (var pathCandidate in new[]
            {
                identity.PackagePath,
                identity.BasePackagePath,
                identity.ResolvedBaseContainerPath,
                identity.AircraftLoadedPath,
                identity.AircraftCfgPath,
                identity.AircraftCfgDirectory,
                identity.SimObjectFolder
            })
            {
                foreach (var part in SplitPathPartsForSearch(pathCandidate))
                {
                    AddCandidate(part);
                }
            }

            return candidates;

            // Filters before deduplicating, so only matching values ever reach the list.
            void AddCandidate(string value)
            {
                if (MatchesEldadexOptionsPackage(value, route))
                {
                    AddUniqueString(candidates, value);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the base folder is blank, so the caller drops the
        /// candidate. Blank extra parts are skipped rather than becoming empty segments, and
        /// nothing is checked on disk.
        /// </summary>
        private static string CombineExistingBase(string basePath, params string[] parts)
        {
            if (string.IsNullOrWhiteSpace(basePath))
            {
                return "";
            }

            var all = new List<string> { basePath };
            all.AddRange(parts.Where(x => !string.IsNullOrWhiteSpace(x)));

            return Path.Combine(all.ToArray());
        }

        /// <summary>
        /// Expands every package-name candidate into six possible options-file locations. Insertion
        /// order is kept because the first existing file wins later.
        /// </summary>
        private static List<(string Source, string Path)> BuildEldadexOptionsPathCandidates(string aircraft, string optionsFile)
        {
            var packageCandidates = GetEldadexPackageNameCandidates(aircraft);
            var candidates = new List<(string Source, string Path)>();

            // Deduplicates by path ignoring case, keeping the first source label for a repeated
            // path.
            void AddCandidate(string source, string path)
            {
                path = CleanPathPart(path);

                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                if (!candidates.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    candidates.Add((source, path));
                }
            }

            // The roaming application-data folder is the base for the first three layouts, and the
            // local one for the remaining three.
            var wasmAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // With two package names this yields up to twelve paths, listing all six for one
            // package before the next.
            foreach (var packageName in packageCandidates)
            {
                AddCandidate(
                    "MSFS2024 Steam WASM",
                    CombineExistingBase(
                        wasmAppData,
                        "Microsoft Flight Simulator 2024",
                        "WASM",
                        "MSFS2024",
                        packageName,
                        "work",
                        optionsFile));

                AddCandidate(
                    "MSFS2024 Steam Packages",
                    CombineExistingBase(
                        wasmAppData,
                        "Microsoft Flight Simulator 2024",
                        "Packages",
                        packageName,
                        "work",
                        optionsFile));

                AddCandidate(
                    "MSFS2020 Steam Packages",
                    CombineExistingBase(
                        wasmAppData,
                        "Microsoft Flight Simulator",
                        "Packages",
                        packageName,
                        "work",
                        optionsFile));

                AddCandidate(
                    "MSFS2024 Store WASM",
                    CombineExistingBase(
                        localAppData,
                        "Packages",
                        "Microsoft.Limitless_8wekyb3d8bbwe",
                        "LocalState",
                        "WASM",
                        "MSFS2024",
                        packageName,
                        "work",
                        optionsFile));

                AddCandidate(
                    "MSFS2024 Store Packages",
                    CombineExistingBase(
                        localAppData,
                        "Packages",
                        "Microsoft.Limitless_8wekyb3d8bbwe",
                        "LocalState",
                        "packages",
                        packageName,
                        "work",
                        optionsFile));

                AddCandidate(
                    "MSFS2020 Store Packages",
                    CombineExistingBase(
                        localAppData,
                        "Packages",
                        "Microsoft.FlightSimulator_8wekyb3d8bbwe",
                        "LocalState",
                        "packages",
                        packageName,
                        "work",
                        optionsFile));
            }

            return candidates;
        }

        /// <summary>
        /// Parses the options file as INI text, reading only keys in the [SDK] section. It returns
        /// false only when reading throws; then every output keeps its default and diagnostic holds
        /// the error.
        /// </summary>
        private static bool TryReadEldadexEnableDataBroadcast(
            string optionsPath,
            out bool lineFound,
            out bool enabled,
            out string rawValue,
            out bool cdu0Enabled,
            out bool cdu1Enabled,
            out string diagnostic)
        {
            // Outputs are set first so that every return path, including the catch, leaves them
            // defined.
            cdu0Enabled = false;
            cdu1Enabled = false;
            lineFound = false;
            enabled = false;
            rawValue = "";
            diagnostic = "";

            try
            {
                var currentHeader = "";

                // The whole file is read before parsing, so a read failure happens before any
                // output changes.
                foreach (var rawLine in File.ReadAllLines(optionsPath))
                {
                    var line = rawLine.Trim();

                    // Blank lines, and lines starting with ; or #, are treated as comments.
                    if (string.IsNullOrWhiteSpace(line) ||
                        line.StartsWith(";") ||
                        line.StartsWith("#"))
                    {
                        continue;
                    }

                    // A bracketed line with at least one character inside starts a new section. An
                    // empty [] is not a header and, lacking '=', is skipped.
                    if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                    {
                        currentHeader = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    // Section names match ignoring case, so [sdk] counts; keys in any other
                    // section are ignored even if they have the same names.
                    if (!currentHeader.Equals("SDK", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var equalsIndex = line.IndexOf('=');

                    if (equalsIndex < 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, equalsIndex).Trim();
                    // Values are trimmed and stripped of surrounding single or double quotes. 1,
                    // true, yes and on, in any case, mean enabled; anything else, including an
                    // empty value, means disabled.
                    var value = line.Substring(equalsIndex + 1).Trim().Trim('"', '\'');
                    var isEnabled =
                        value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("on", StringComparison.OrdinalIgnoreCase);

                    // If the key appears more than once, the last one wins: EnableDataBroadcast=1
                    // followed by EnableDataBroadcast=0 ends with enabled false and rawValue 0.
                    if (key.Equals("EnableDataBroadcast", StringComparison.OrdinalIgnoreCase))
                    {
                        lineFound = true;
                        rawValue = value;
                        enabled = isEnabled;
                        continue;
                    }

                    // The two CDU keys are tracked only as enabled flags; a missing key leaves its
                    // flag false.
                    if (key.Equals("EnableCDUBroadcast.0", StringComparison.OrdinalIgnoreCase))
                    {
                        cdu0Enabled = isEnabled;
                    }
                    else if (key.Equals("EnableCDUBroadcast.1", StringComparison.OrdinalIgnoreCase))
                    {
                        cdu1Enabled = isEnabled;
                    }
                }

                // The summary reports the three flags, but not whether the EnableDataBroadcast
                // line existed or its raw text.
                diagnostic =
                    $"[SDK] EnableDataBroadcast enabled={enabled}; " +
                    $"EnableCDUBroadcast.0 enabled={cdu0Enabled}; " +
                    $"EnableCDUBroadcast.1 enabled={cdu1Enabled}.";
                return true;
            }
            catch (Exception ex)
            {
                diagnostic = "Could not read options file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works out which options file belongs to the active package and what its [SDK] settings
        /// are. It returns one of three outcomes: no package name, the first existing file read, or
        /// nothing found.
        /// </summary>
        private static EldadexOptionsFileDiagnostics BuildEldadexOptionsFileDiagnostics(
            string aircraft,
            string displayName,
            string optionsFile)
        {
            var diagnostics = new EldadexOptionsFileDiagnostics
            {
                Aircraft = aircraft,
                DisplayName = displayName,
                OptionsFile = optionsFile,
            };

            // The package list is built here and again inside BuildEldadexOptionsPathCandidates; its
            // first entry becomes the reported package name.
            var packageCandidates = GetEldadexPackageNameCandidates(aircraft);
            diagnostics.PackageName = packageCandidates.FirstOrDefault() ?? "";

            var pathCandidates = BuildEldadexOptionsPathCandidates(aircraft, optionsFile);
            diagnostics.CandidateOptionsPaths = pathCandidates.Select(x => x.Path).ToList();

            // Without package names there are no path candidates either, so this early return
            // leaves the path list empty and every found or read flag false.
            if (packageCandidates.Count == 0)
            {
                diagnostics.OptionsDiagnostics =
                    "No active " + displayName + " package name was available from AircraftIdentity, so lanroNor could not derive the ELDADEX options path yet.";

                return diagnostics;
            }

            // Candidates are tried in insertion order and only the first existing file is used. If
            // reading it fails, the result still reports it as found with OptionsFileRead false,
            // and later candidates are not tried.
            foreach (var candidate in pathCandidates)
            {
                if (!File.Exists(candidate.Path))
                {
                    continue;
                }

                diagnostics.OptionsPathFound = true;
                diagnostics.OptionsPath = candidate.Path;
                diagnostics.OptionsPathSource = candidate.Source;
                diagnostics.OptionsFolder = Path.GetDirectoryName(candidate.Path) ?? "";

                var read = TryReadEldadexEnableDataBroadcast(
                    candidate.Path,
                    out var lineFound,
                    out var enabled,
                    out var rawValue,
                    out var cdu0Enabled,
                    out var cdu1Enabled,
                    out var sdkDiagnostic);

                diagnostics.OptionsFileRead = read;
                diagnostics.EnableDataBroadcastFound = lineFound;
                diagnostics.EnableDataBroadcastEnabled = enabled;
                diagnostics.EnableDataBroadcastValue = rawValue;
                diagnostics.EnableCduBroadcast0Enabled = cdu0Enabled;
                diagnostics.EnableCduBroadcast1Enabled = cdu1Enabled;
                diagnostics.OptionsDiagnostics = read
                    ? $"Found {optionsFile} via {candidate.Source}. {sdkDiagnostic}"
                    : $"Found {optionsFile} via {candidate.Source}, but lanroNor could not read it. {sdkDiagnostic}";

                return diagnostics;
            }

            // Reached when package names existed but none of the candidate files exist;
            // PackageName is the first candidate.
            diagnostics.OptionsDiagnostics =
                $"{optionsFile} was not found for package '{diagnostics.PackageName}'. " +
                $"lanroNor checked {pathCandidates.Count} candidate path(s), including the MSFS 2024 Steam WASM location.";

            return diagnostics;
        }

        /// <summary>
        /// Picks one of three user messages from the diagnostics: file found and enabled, file
        /// found but not enabled, or file not found.
        /// </summary>
        private static string BuildEldadexSdkBroadcastMissingWarning(
            string aircraft,
            string displayName,
            string optionsFile)
        {
            var diagnostics = BuildEldadexOptionsFileDiagnostics(aircraft, displayName, optionsFile);

            if (diagnostics.OptionsPathFound && diagnostics.EnableDataBroadcastEnabled)
            {
                return $"{displayName} SDK data broadcast was not detected. lanroNor found {diagnostics.OptionsFile} at '{diagnostics.OptionsPath}' and [SDK] EnableDataBroadcast appears to be enabled, so reload/restart the aircraft or simulator. lanroNor will continue fuelling using KG as a fallback, but LBS/KG auto-detection is unavailable.";
            }

            // This branch also covers a found file that could not be read, because a read failure
            // leaves EnableDataBroadcastEnabled false.
            if (diagnostics.OptionsPathFound && !diagnostics.EnableDataBroadcastEnabled)
            {
                return $"{displayName} SDK data broadcast was not detected. lanroNor found {diagnostics.OptionsFile} at '{diagnostics.OptionsPath}', but [SDK] EnableDataBroadcast=1 was not found/enabled. Add it, then reload/restart the aircraft or simulator. lanroNor will continue fuelling using KG as a fallback, but LBS/KG auto-detection is unavailable.";
            }

            // Covers both a missing package name and the case where no candidate file exists.
            return $"{displayName} SDK data broadcast was not detected and lanroNor could not find {diagnostics.OptionsFile} for the active package. Add [SDK] EnableDataBroadcast=1 to {diagnostics.OptionsFile}, then reload/restart the aircraft or simulator. lanroNor will continue fuelling using KG as a fallback, but LBS/KG auto-detection is unavailable.";
        }

        /// <summary>
        /// Baseline status before any check: every flag false, text fields empty, an empty path
        /// list, no weight and unit unknown, set up for the first route's options file.
        /// </summary>
        public static Eldadex737SdkBroadcastStatus GetInitialEldadex737SdkBroadcastStatus()
        {
            return new Eldadex737SdkBroadcastStatus
            {
                Aircraft = "eldadex_737",
                DisplayName = "ELDADEX 737",
                PackageName = "",
                OptionsFile = "737_Options.ini",
                OptionsPath = "",
                OptionsPathFound = false,
                OptionsPathSource = "",
                OptionsFolder = "",
                OptionsFileRead = false,
                EnableDataBroadcastFound = false,
                EnableDataBroadcastEnabled = false,
                EnableDataBroadcastValue = "",
                OptionsDiagnostics = "",
                CandidateOptionsPaths = new List<string>(),
                Checked = false,
                SubscriptionAttempted = false,
                Subscribed = false,
                BroadcastAvailable = false,
                BroadcastMissing = false,
                WeightInKg = null,
                Unit = "unknown",
                WarningCode = "",
                Warning = "",
                LastCheckedUtc = "",
                LastUpdatedUtc = "",
            };
        }

    }
}
