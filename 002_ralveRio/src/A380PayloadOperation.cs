/*
 * The identity an iniBuilds A380 payload reset runs under: the payload operation id it claimed
 * and the title of the aircraft it started on. The reset loop passes it by reference to
 * PreserveA380ResetIdentity before each write and check, and accepts station telemetry only from
 * the aircraft named here.
 */
namespace ralveRio
{
    internal struct A380PayloadOperation
    {
        /// <summary>The _payloadWeightOperationId value the reset claimed.</summary>
        public long resetOperationId;

        /// <summary>Aircraft title at the start of the reset.</summary>
        public string resetAircraftTitle;
    }
}
