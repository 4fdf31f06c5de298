/*
 * Stand-in for the simulator's managed client library (there is no simulator here), written from the
 * connector's calls. This file holds the value types of its surface: the SIMCONNECT_* enums with the
 * values the connector passes, the SIMCONNECT_RECV_* message classes with the fields its
 * handlers read, and the jetway structs those messages carry. The numbers behind the enum values are this stand-in's own; callers only ever pass
 * them back by name.
 */
namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>How one datum of a data definition is laid out in the struct the caller registers.</summary>
    public enum SIMCONNECT_DATATYPE
    {
        /// <summary>A 4-byte signed integer.</summary>
        INT32 = 1,
        /// <summary>An 8-byte floating-point number.</summary>
        FLOAT64 = 4,
        /// <summary>A fixed 8-byte ANSI string, NUL-terminated (an identifier such as an airport code).</summary>
        STRING8 = 5,
        /// <summary>A fixed 256-byte ANSI string, NUL-terminated.</summary>
        STRING256 = 8,
    }

    /// <summary>How often a data request on a simulation object is answered.</summary>
    public enum SIMCONNECT_PERIOD
    {
        /// <summary>Answered once, on the next ReceiveMessage.</summary>
        ONCE = 1,
        /// <summary>Answered on every ReceiveMessage (one visual frame per call).</summary>
        VISUAL_FRAME = 2,
        /// <summary>Answered at most once per second.</summary>
        SECOND = 4,
    }

    /// <summary>Options of a data request on a simulation object.</summary>
    [Flags]
    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        /// <summary>Every due period is answered.</summary>
        DEFAULT = 0,
    }

    /// <summary>Options of a write to a simulation object.</summary>
    [Flags]
    public enum SIMCONNECT_DATA_SET_FLAG
    {
        /// <summary>The values are written as given.</summary>
        DEFAULT = 0,
    }

    /// <summary>Kinds of simulation object a by-type request can ask for.</summary>
    public enum SIMCONNECT_SIMOBJECT_TYPE
    {
        /// <summary>The user's aircraft, the one object this simulator has.</summary>
        USER = 0,
    }

    /// <summary>Options of a transmitted client event.</summary>
    [Flags]
    public enum SIMCONNECT_EVENT_FLAG
    {
        /// <summary>The group argument is a priority, not a notification group of the sender.</summary>
        GROUPID_IS_PRIORITY = 16,
    }

    /// <summary>When a client data request is answered.</summary>
    public enum SIMCONNECT_CLIENT_DATA_PERIOD
    {
        /// <summary>Answered once, on the next ReceiveMessage.</summary>
        ONCE = 1,
        /// <summary>Answered whenever the area's bytes are set to new content.</summary>
        ON_SET = 2,
    }

    /// <summary>Options of a client data request.</summary>
    [Flags]
    public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG
    {
        /// <summary>Every due answer is sent.</summary>
        DEFAULT = 0,
        /// <summary>Only answers whose defined bytes differ from the last one sent.</summary>
        CHANGED = 1,
    }

    /// <summary>Kinds of facility item: the top of a facility definition and the lists opened inside it.</summary>
    public enum SIMCONNECT_FACILITY_DATA_TYPE
    {
        /// <summary>An airport (state entry "AIRPORT:" and its ident).</summary>
        AIRPORT = 0,
        /// <summary>One parking spot of an airport (its "TAXI_PARKING" list).</summary>
        TAXI_PARKING = 1,
    }

    /// <summary>Base of every message that ReceiveMessage hands to an OnRecv* event.</summary>
    public class SIMCONNECT_RECV
    {
        /// <summary>Number of data bytes the message carries (0 for messages without a data block).</summary>
        public uint dwSize;
    }

    /// <summary>Sent once per connection, on the first ReceiveMessage: who answers and which version.</summary>
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        /// <summary>Name of the simulator application.</summary>
        public string szApplicationName;
        /// <summary>Major version (11 is MSFS 2020, 12 is MSFS 2024 to the connector).</summary>
        public uint dwApplicationVersionMajor;
        /// <summary>Minor version.</summary>
        public uint dwApplicationVersionMinor;
        /// <summary>Build number, major part.</summary>
        public uint dwApplicationBuildMajor;
        /// <summary>Build number, minor part.</summary>
        public uint dwApplicationBuildMinor;
    }

    /// <summary>Tells a client that one of its calls failed; the call itself returned normally.</summary>
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        /// <summary>What went wrong (this stand-in's own codes, see SimConnect).</summary>
        public uint dwException;
        /// <summary>Sequence number of the failed call on its connection.</summary>
        public uint dwSendID;
        /// <summary>One-based position of the argument that was refused.</summary>
        public uint dwIndex;
    }

    /// <summary>A client event or a numeric system event.</summary>
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        /// <summary>The receiving client's own id for the event.</summary>
        public uint uEventID;
        /// <summary>The value sent with the event.</summary>
        public uint dwData;
    }

    /// <summary>A system event that names a file, such as the loaded aircraft.</summary>
    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
    {
        /// <summary>The file the event names.</summary>
        public string szFileName;
    }

    /// <summary>Answer to RequestSystemState.</summary>
    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
    {
        /// <summary>The request id the caller passed.</summary>
        public uint dwRequestID;
        /// <summary>The state's value as text.</summary>
        public string szString;
    }

    /// <summary>Answer to RequestDataOnSimObject: the registered struct built from the state.</summary>
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        /// <summary>The request id the caller passed.</summary>
        public uint dwRequestID;
        /// <summary>One element: the registered struct (or the raw bytes when none is registered).</summary>
        public object[] dwData;
    }

    /// <summary>Answer to RequestDataOnSimObjectType.</summary>
    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA
    {
    }

    /// <summary>Answer to RequestClientData: the registered struct built from the area's bytes.</summary>
    public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV
    {
        /// <summary>The request id the caller passed.</summary>
        public uint dwRequestID;
        /// <summary>The client data definition the answer was built from.</summary>
        public uint dwDefineID;
        /// <summary>One element: the registered struct (or the raw bytes when none is registered).</summary>
        public object[] dwData;
    }

    /// <summary>An airport list; this simulator never sends one.</summary>
    public class SIMCONNECT_RECV_AIRPORT_LIST : SIMCONNECT_RECV
    {
    }

    /// <summary>One item of an answer to RequestFacilityData.</summary>
    public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
    {
        /// <summary>The request id the caller passed.</summary>
        public uint UserRequestId;
        /// <summary>The item's kind, a SIMCONNECT_FACILITY_DATA_TYPE value.</summary>
        public uint Type;
        /// <summary>The item's position in its list (0 for the facility itself).</summary>
        public uint ItemIndex;
        /// <summary>
        /// One element: the struct registered for the item's kind; when none is registered, the
        /// item's field values themselves (double or string), one per field.
        /// </summary>
        public object[] Data;
    }

    /// <summary>Sent after the last item of an answer to RequestFacilityData (alone for an unknown facility).</summary>
    public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV
    {
        /// <summary>The request id the caller passed.</summary>
        public uint RequestId;
    }

    /// <summary>Answer to RequestJetwayData.</summary>
    public class SIMCONNECT_RECV_JETWAY_DATA : SIMCONNECT_RECV
    {
        /// <summary>The jetways asked for, each a SIMCONNECT_JETWAY_DATA.</summary>
        public object[] rgData;
    }

    /// <summary>A position: latitude and longitude in degrees, altitude in metres.</summary>
    public struct SIMCONNECT_DATA_LATLONALT
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    /// <summary>An attitude in degrees.</summary>
    public struct SIMCONNECT_DATA_PBH
    {
        public float Pitch;
        public float Bank;
        public float Heading;
    }

    /// <summary>A point relative to an object, in metres.</summary>
    public struct SIMCONNECT_DATA_XYZ
    {
        public double x;
        public double y;
        public double z;
    }

    /// <summary>One jetway of an airport.</summary>
    public struct SIMCONNECT_JETWAY_DATA
    {
        /// <summary>The airport's ident.</summary>
        public string AirportIcao;
        /// <summary>The index of the parking spot it serves in the airport's TAXI_PARKING list.</summary>
        public int ParkingIndex;
        /// <summary>Where it stands.</summary>
        public SIMCONNECT_DATA_LATLONALT Lla;
        /// <summary>How it is turned.</summary>
        public SIMCONNECT_DATA_PBH Pbh;
        /// <summary>0 at rest, 1 to 3 attaching, 4 to 6 detaching, 7 attached.</summary>
        public int Status;
        /// <summary>The aircraft door it serves.</summary>
        public int Door;
        /// <summary>Where its exit door is, relative to the jetway.</summary>
        public SIMCONNECT_DATA_XYZ ExitDoorRelativePos;
        /// <summary>The jetway's simulation object id.</summary>
        public uint JetwayObjectId;
        /// <summary>The object it is attached to.</summary>
        public uint AttachedObjectId;
    }
}
