/*
 * Holds the data shapes the connector passes around: installed-aircraft scans, the loaded
 * aircraft's identity, door-state blocks, payload plans, simulator identity, launch candidates and
 * ELDADEX options diagnostics. It also holds two stateful workers. IniA380GsxIntegrationLease is used
 * in the order CaptureAsync, DisableAsync, then RestoreAsync: it reads the A380 integration value,
 * forces it to 0 with confirmed writes, keeps a background monitor re-disabling it, and writes the
 * captured value back at the end. EldadexFoCduSession binds to the current SimConnect object and
 * aircraft title, and refuses to press any key until the FO CDU screen reads back powered. It then
 * confirms each press against a fresh screen read. Both workers abort when the connection or the
 * aircraft title changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio;

partial class Program
{
    public sealed partial class InstalledAircraftSnapshot
    {
        public List<string> CommunityPaths { get; set; } = new();
        public List<string> OfficialPaths { get; set; } = new();
        public List<InstalledAircraftInfo> Items { get; set; } = new();
        /// <summary>
        /// The defaults of true and "not_scanned_yet" mean a freshly built snapshot reports that no
        /// scan ran until a scanner fills it in.
        /// </summary>
        public bool ScanSkipped { get; set; } = true;
        public string Reason { get; set; } = "not_scanned_yet";
    }

    private sealed class DiscoveredInstalledAircraft
    {
        public string AircraftFolder { get; set; } = "";
        public string DisplayTitle { get; set; } = "";
        public List<InstalledAircraftVariant> Variants { get; set; } = new();
    }

    private sealed class AircraftFolderFiles
    {
        public string Folder { get; set; } = "";
        public bool HasAircraftCfg { get; set; }
        public bool HasPanelCfg { get; set; }
    }

    public sealed class AircraftIdentitySnapshot
    {
        /// <summary>
        /// Derived on every read from AircraftLoadedPath through GetAircraftFolderFromLoadedPath,
        /// so it is never stored and always follows the current path value.
        /// </summary>
        public string AircraftFolder => GetAircraftFolderFromLoadedPath(AircraftLoadedPath);

        public string Title { get; set; } = "";

        public string AtcType { get; set; } = "";
        public string AtcModel { get; set; } = "";
        public string AtcId { get; set; } = "";
        public string AtcAirline { get; set; } = "";
        public string IcaoAirline { get; set; } = "";
        public string AtcFlightNumber { get; set; } = "";

        public string IcaoTypeDesignator { get; set; } = "";
        public string IcaoCategory { get; set; } = "";

        public string AircraftLoadedPath { get; set; } = "";
        public string AircraftCfgPath { get; set; } = "";
        public string AircraftCfgDirectory { get; set; } = "";
        public string SimObjectFolder { get; set; } = "";

        public string PackagePath { get; set; } = "";
        public string PackageName { get; set; } = "";
        public string PackageTitle { get; set; } = "";
        public string PackageCreator { get; set; } = "";

        public string SourceFolderName { get; set; } = "";
        public string SourceType { get; set; } = "";

        public string BaseContainer { get; set; } = "";
        public string ResolvedBaseContainerPath { get; set; } = "";
        public string BasePackagePath { get; set; } = "";
        public string BasePackageName { get; set; } = "";

        public string AircraftCfgTitle { get; set; } = "";
        public string UiManufacturer { get; set; } = "";
        public string UiType { get; set; } = "";
        public string UiVariation { get; set; } = "";

        public string Description { get; set; } = "";

        /// <summary>
        /// Stays null until a value is assigned, so a missing timestamp can be told apart from a
        /// real one.
        /// </summary>
        public DateTime? LastUpdatedUtc { get; set; }

        /// <summary>
        /// Starts as "simvars" and keeps that value unless other code overwrites it.
        /// </summary>
        public string IdentitySource { get; set; } = "simvars";
    }

    public sealed partial class MsfsInteractivePointInfo
    {
        public int Index { get; set; }
        public int Type { get; set; }
        public double OpenPercent { get; set; }
        public double StandardOpenPercent { get; set; }
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
    }

    public sealed class MsfsExePaths
    {
        public string FlightSimulator2020ExePath { get; set; } = "";
        public string FlightSimulator2024ExePath { get; set; } = "";
    }

    private sealed class MsfsInstallInfo
    {
        public string Sim { get; set; } = "";
        public string UserCfgPath { get; set; } = "";
        public string InstalledPackagesPath { get; set; } = "";
    }

    /// <summary>
    /// Created only through CaptureAsync, because the constructor is private.
    /// </summary>
    public sealed class IniA380GsxIntegrationLease
    {
        /// <summary>
        /// Starts as the connection seen at capture; CheckAircraft replaces it with the current
        /// _simConnect after each successful check.
        /// </summary>
        private SimConnect? _connection;
        private readonly string _title;
        private readonly double _original;
        /// <summary>
        /// Captured when the instance is built. RestoreAsync compares it with
        /// SimOperationRecovery.FlightId() in the predicate it hands to its recovery scope.
        /// </summary>
        private readonly string _flightId = SimOperationRecovery.FlightId();
        /// <summary>
        /// Stops HoldDisabledAsync. RestoreAsync disposes it, and so does CaptureAsyncCore for its
        /// probe instance.
        /// </summary>
        private readonly CancellationTokenSource _monitorCancel = new();
        /// <summary>
        /// Starts as a completed task, so RestoreAsync can await it even when DisableAsync never
        /// started a monitor.
        /// </summary>
        private Task _monitor = Task.CompletedTask;
        private bool _writeAttempted;

        private IniA380GsxIntegrationLease(SimConnect connection, string title, double original)
        {
            _connection = connection; _title = title; _original = original;
        }

        /// <summary>
        /// Throws unless SimOperationDataReady is set and Location.title matches the captured
        /// title. The title match ignores case and treats a null title as empty. Every read and
        /// write attempt calls this first, so a swap of aircraft stops the lease instead of writing
        /// to a different aircraft.
        /// </summary>
        private void CheckAircraft()
        {
            if (!SimOperationDataReady || !string.Equals(Location.title ?? "", _title, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A380 connection or aircraft changed; GSX Integration cannot be restored to this aircraft.");
            _connection = _simConnect;
        }

        private async Task<double> ReadFreshAsync(DateTime afterUtc, CancellationToken token) =>
            await SimOperationRecovery.ExecuteAsync(() => ReadFreshAsyncCore(afterUtc, token));

        /// <summary>
        /// Polls every 100 ms for up to 10 s. It accepts only a status stamped strictly after
        /// afterUtc, so a value cached before the request never counts. For example, with afterUtc
        /// at 12:00:00.000, a status stamped 11:59:59.950 is skipped and one stamped 12:00:00.080
        /// is returned. Only 0 or 1 is accepted; any other value throws at once instead of
        /// retrying.
        /// </summary>
        private async Task<double> ReadFreshAsyncCore(DateTime afterUtc, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                CheckAircraft();
                // Holding the lock means the timestamp and the value are read as one consistent
                // pair.
                lock (_gsxLVarStatusLock)
                {
                    if (_lastGsxLVarStatusUtc.HasValue && _lastGsxLVarStatusUtc.Value > afterUtc)
                    {
                        var value = _lastGsxLVarStatus.IniA380GsxIntegrationEnabled;
                        if (value != 0d && value != 1d)
                            throw new InvalidOperationException("A380 GSX Integration returned an invalid state.");
                        return value;
                    }
                }
                await Task.Delay(100, token);
            }
            throw new TimeoutException("No fresh A380 GSX Integration state was received.");
        }

        public static async Task<IniA380GsxIntegrationLease> CaptureAsync(string title, CancellationToken token) =>
            await SimOperationRecovery.ExecuteAsync(() => CaptureAsyncCore(title, token));

        /// <summary>
        /// Throws at once when there is no SimConnect. Otherwise it builds a throwaway probe whose
        /// original value is 0, only to reuse the instance method ReadFreshAsync. It reads a status
        /// newer than the moment of the call and then returns a new lease that carries that value.
        /// </summary>
        public static async Task<IniA380GsxIntegrationLease> CaptureAsyncCore(string title, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            var probe = new IniA380GsxIntegrationLease(connection, title, 0);
            double original;
            try
            {
                original = await probe.ReadFreshAsync(DateTime.UtcNow, token);
            }
            finally
            {
                // The probe never starts a monitor, so its token source is disposed here in every
                // case, including a timeout or an aircraft change during the read.
                probe._monitorCancel.Dispose();
            }
            Log.WriteLog($"[A380 GSX Integration] Captured original state: {original} ({title}).");
            return new IniA380GsxIntegrationLease(connection, title, original);
        }

        private async Task WriteConfirmedAsync(double value, CancellationToken token) =>
            await SimOperationRecovery.ExecuteAsync(() => WriteConfirmedAsyncCore(value, token));

        /// <summary>
        /// Makes up to three attempts. Each one writes the value, then accepts only a status
        /// stamped more than 300 ms after sending. For example, if the write goes out at t, a
        /// status from t+200 ms is skipped and one from t+350 ms is compared. Only a mismatch leads
        /// to another write. A timeout or an exception from the read leaves the loop at once, and
        /// three mismatches throw.
        /// </summary>
        private async Task WriteConfirmedAsyncCore(double value, CancellationToken token)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                CheckAircraft();
                var sentUtc = DateTime.UtcNow;
                SetGsxWritableLVar("L:INI_GSX_INTEG_ENABLED", value);
                if (await ReadFreshAsync(sentUtc.AddMilliseconds(300), token) == value) return;
            }
            throw new InvalidOperationException($"A380 GSX Integration did not confirm state {value}.");
        }

        public async Task DisableAsync(CancellationToken token)
        {
            // Mark before the first write so an early-throwing attempt still gets
            // its best-effort restore.
            _writeAttempted = true;
            await WriteConfirmedAsync(0, token);
            Log.WriteLog("[A380 GSX Integration] Disabled for lanroNor GSX order (confirmed).");
            // Starts only after the 0 has been confirmed, and is left running without being
            // awaited; RestoreAsync cancels it and awaits it.
            _monitor = HoldDisabledAsync(_monitorCancel.Token);
        }

        /// <summary>
        /// Reads a fresh state about every 500 ms and writes 0 back whenever the aircraft reports
        /// 1. Cancellation through the token ends it silently. Any other exception is logged and
        /// ends monitoring without being rethrown. After that the disable is no longer held, but
        /// RestoreAsync can still await the finished task.
        /// </summary>
        private async Task HoldDisabledAsync(CancellationToken token)
        {
            // The recovery scope lives as long as this loop and is disposed when monitoring ends
            // by any path.
            using var recovery = new SimOperationRecovery(token, null, "A380 integration monitor");
            try
            {
                while (true)
                {
                    if (await ReadFreshAsync(DateTime.UtcNow, token) == 1)
                    {
                        await WriteConfirmedAsync(0, token);
                        Log.WriteLog("[A380 GSX Integration] Re-disabled during active lanroNor order.");
                    }
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Log.WriteLog("[A380 GSX Integration] Monitoring stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels and awaits the monitor before writing, so a late re-disable from the monitor
        /// cannot overwrite the restored value. If DisableAsync was never called, nothing is
        /// written. The restore write uses CancellationToken.None, so the caller cannot cut it
        /// short.
        /// </summary>
        public async Task RestoreAsync()
        {
            _monitorCancel.Cancel();
            await _monitor;
            _monitorCancel.Dispose();
            if (!_writeAttempted) return;
            using var recovery = new SimOperationRecovery(CancellationToken.None,
                () => SimOperationRecovery.FlightId() == _flightId, "Restore A380 GSX integration");
            await WriteConfirmedAsync(_original, CancellationToken.None);
            Log.WriteLog($"[A380 GSX Integration] Restored original state: {_original} (confirmed).");
        }
    }

    /// <summary>
    /// The properties are init-only, so a snapshot is fixed once built. StationWeightsKg is keyed
    /// by station index and is empty by default.
    /// </summary>
    public sealed class PayloadWeightSnapshot
    {
        public DateTime UpdatedUtc { get; init; }
        public string AircraftTitle { get; init; } = "";
        public double ZeroFuelWeightKg { get; init; }
        public double FuelOnBoardKg { get; init; }
        public IReadOnlyDictionary<int, double> StationWeightsKg { get; init; } = new Dictionary<int, double>();
    }

    public sealed class PayloadLoadStation
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public double Ratio { get; set; }
    }

    public sealed class PayloadLoadPlan
    {
        public double TargetPayloadKg { get; set; }
        public double TargetPassengerKg { get; set; }
        public double TargetCargoKg { get; set; }
        public bool UsesPassengerCargoStations { get; set; }
        public List<PayloadLoadStation> Stations { get; set; } = new();
        public List<PayloadLoadStation> PassengerStations { get; set; } = new();
        public List<PayloadLoadStation> CargoStations { get; set; } = new();
    }

    /// <summary>
    /// Pack = 1 with sequential layout keeps these doubles back to back in declaration order with
    /// no padding, so the memory order is the field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Eldadex737DoorState
    {
        public double ForwardLeft;
        public double AftLeft;
        public double ForwardCargo;
        public double AftCargo;
        public double MainCargo;
        public double ForwardRight;
        public double AftRight;
        public double AirStairs;
        public double HydraulicSystemAPressure;
        public double BaggageLoaderForwardLift;
        public double BaggageLoaderAftLift;
        public double StairsForwardTape;
        public double StairsAftTape;
        public double AirstairsInstalled;
        public double StairTruckForwardExtension;
        public double StairTruckAftExtension;
        public double GpuHose;
        /// <summary>
        /// Indexes 0–7 reach only the eight door fields; for example, Position(7) returns
        /// AirStairs. The pressure, loader, stair, tape and GPU fields cannot be reached this way,
        /// and any other index throws.
        /// </summary>
        public double Position(int index) => index switch
        {
            0 => ForwardLeft, 1 => AftLeft, 2 => ForwardCargo, 3 => AftCargo,
            4 => MainCargo, 5 => ForwardRight, 6 => AftRight, 7 => AirStairs,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };
    }

    /// <summary>
    /// Uses the same packed, declaration-order layout as the other door blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TfdiMd11DoorState
    {
        public double Pax1L;
        public double Pax2L;
        public double Pax3L;
        public double Pax4L;
        public double Pax1R;
        public double Pax2R;
        public double Pax3R;
        public double Pax4R;
        public double Cargo1R;
        public double Cargo2R;
        public double CargoBulk;
        public double CargoMain;
        /// <summary>
        /// Indexes 0–11 cover every field in declaration order; for example, 8 is Cargo1R and 11 is
        /// CargoMain.
        /// </summary>
        public double Position(int index) => index switch
        {
            0 => Pax1L, 1 => Pax2L, 2 => Pax3L, 3 => Pax4L,
            4 => Pax1R, 5 => Pax2R, 6 => Pax3R, 7 => Pax4R,
            8 => Cargo1R, 9 => Cargo2R, 10 => CargoBulk, 11 => CargoMain,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };
    }

    /// <summary>
    /// Uses the same packed, declaration-order layout as the other door blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Bbs757DoorState
    {
        public double L1;
        public double L2;
        public double L3;
        public double R1;
        public double R2;
        public double R3;
        public double ForwardCargo;
        public double AftCargo;
        public double Command;

        /// <summary>
        /// The ids are 1-based. Id 0 throws, ids 1–8 map to the doors, and Command cannot be
        /// reached by id.
        /// </summary>
        public double Position(int id) => id switch
        {
            1 => L1, 2 => L2, 3 => L3, 4 => R1,
            5 => R2, 6 => R3, 7 => ForwardCargo, 8 => AftCargo,
            _ => throw new ArgumentOutOfRangeException(nameof(id))
        };
    }

    /// <summary>
    /// The properties are init-only. Generation reads "unknown" until a value is given at
    /// construction.
    /// </summary>
    public sealed class SimulatorIdentitySnapshot
    {
        public bool Connected { get; init; }
        public string Generation { get; init; } = "unknown";
        public string ApplicationName { get; init; } = "";
        public string Version { get; init; } = "";
        public int VersionMajor { get; init; }
        public int VersionMinor { get; init; }
        public int BuildMajor { get; init; }
        public int BuildMinor { get; init; }
    }

    /// <summary>
    /// The defaults are source "auto", trigger "simStart" and enabled true. Both the single and the
    /// list forms of the package path and folder exist side by side.
    /// </summary>
    public sealed class LaunchpadExecutableCandidate
    {
        public string name { get; set; } = "";
        public string path { get; set; } = "";
        public string arguments { get; set; } = "";
        public string source { get; set; } = "auto";
        public string sim { get; set; } = "";
        public string trigger { get; set; } = "simStart";
        public bool enabled { get; set; } = true;
        public string aircraftPackagePath { get; set; } = "";
        public List<string> aircraftPackagePaths { get; set; } = new();
        public string aircraftFolder { get; set; } = "";
        public List<string> aircraftFolders { get; set; } = new();
    }

    public sealed class Eldadex737SdkBroadcastStatus
    {
        public bool OptionsPathFound { get; set; }
        public bool OptionsFileRead { get; set; }
        public bool EnableDataBroadcastFound { get; set; }
        public bool EnableDataBroadcastEnabled { get; set; }
        public bool EnableCduBroadcast0Enabled { get; set; }
        public bool EnableCduBroadcast1Enabled { get; set; }
        public bool Checked { get; set; }
        public bool SubscriptionAttempted { get; set; }
        public bool Subscribed { get; set; }
        public bool BroadcastAvailable { get; set; }
        public bool BroadcastMissing { get; set; }
        /// <summary>
        /// WeightInKg and AircraftModel are nullable, so null marks a value that was never read,
        /// unlike false or 0.
        /// </summary>
        public bool? WeightInKg { get; set; }
        public ushort? AircraftModel { get; set; }
        public string Aircraft { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PackageName { get; set; } = "";
        public string OptionsFile { get; set; } = "";
        public string OptionsPath { get; set; } = "";
        public string OptionsPathSource { get; set; } = "";
        public string OptionsFolder { get; set; } = "";
        public string EnableDataBroadcastValue { get; set; } = "";
        public string OptionsDiagnostics { get; set; } = "";
        public List<string> CandidateOptionsPaths { get; set; } = new();
        public string AircraftVariant { get; set; } = "";
        public string Unit { get; set; } = "";
        public string WarningCode { get; set; } = "";
        public string Warning { get; set; } = "";
        public string LastCheckedUtc { get; set; } = "";
        public string LastUpdatedUtc { get; set; } = "";
    }

    /// <summary>
    /// Carries the same options-file fields, with the same names and types, as
    /// Eldadex737SdkBroadcastStatus.
    /// </summary>
    private sealed class EldadexOptionsFileDiagnostics
    {
        public bool OptionsPathFound { get; set; }
        public bool OptionsFileRead { get; set; }
        public bool EnableDataBroadcastFound { get; set; }
        public bool EnableDataBroadcastEnabled { get; set; }
        public bool EnableCduBroadcast0Enabled { get; set; }
        public bool EnableCduBroadcast1Enabled { get; set; }
        public string Aircraft { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PackageName { get; set; } = "";
        public string OptionsFile { get; set; } = "";
        public string OptionsPath { get; set; } = "";
        public string OptionsPathSource { get; set; } = "";
        public string OptionsFolder { get; set; } = "";
        public string EnableDataBroadcastValue { get; set; } = "";
        public string OptionsDiagnostics { get; set; } = "";
        public List<string> CandidateOptionsPaths { get; set; } = new();
    }

    private sealed class EldadexFoCduScreen
    {
        public string[] Lines = Array.Empty<string>();
        public bool Powered;
        public string Text => string.Join("\n", Lines);
        public string Page => string.Join("\n", Lines.Take(13));
        public string Scratchpad => Lines[13].Trim();
        public bool Contains(string text) => Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private sealed partial class EldadexFoCduSession
    {
        private readonly SimConnect _connection;
        private readonly string _title;
        private readonly Action _check;
        /// <summary>
        /// Captures the connection and the title, then demands one screen readback before any key
        /// is sent. A missing broadcast and a blank unpowered screen both end in the options-INI
        /// guidance. A screen that has text but no power gets its own power message.
        /// </summary>
        public EldadexFoCduSession(Action? check = null)
        {
            _connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            _title = Location.title ?? "";
            _check = check ?? (() => { });
            Check();
            EldadexFoCduScreen mandatory;
            try
            {
                mandatory = ReadEldadexFoCdu(_connection, Check);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is COMException)
            {
                // Checked before the guidance error is thrown, so a change of connection or
                // aircraft surfaces as a cancellation and not as a missing broadcast.
                Check();
                LogEldadexCdu("[ELDADEX FO CDU] Required readback unavailable; no CDU keys sent. " + ex.Message);
                throw new InvalidOperationException(
                    "ELDADEX 737 FO CDU readback is required. Enable EnableCDUBroadcast.1=1 under [SDK] in the " +
                    "active ELDADEX options INI file, then reload/restart the aircraft. If already enabled, check " +
                    "CDU power and the simulator connection.", ex);
            }
            if (!mandatory.Powered && string.IsNullOrWhiteSpace(mandatory.Text))
            {
                LogEldadexCdu("[ELDADEX FO CDU] Required screen broadcast is blank/unavailable; no CDU keys sent.");
                throw new InvalidOperationException(
                    "ELDADEX 737 FO CDU readback is required. Enable EnableCDUBroadcast.1=1 under [SDK] in the " +
                    "active ELDADEX options INI file, then reload/restart the aircraft. If already enabled, check " +
                    "CDU power and the simulator connection.");
            }
            if (!mandatory.Powered)
                throw new InvalidOperationException("ELDADEX FO CDU is not powered. CDU automation requires a powered screen.");
            Check();
            LogEldadexCdu("[ELDADEX FO CDU] Mandatory screen readback confirmed for this operation.");
        }

        /// <summary>
        /// Runs the stationary requirement first, then the caller's extra check, then the identity
        /// test. That test needs the same SimConnect object, a live connection and the exact title.
        /// The title match here is case-sensitive, unlike the lease's match.
        /// </summary>
        private void Check()
        {
            RequireEldadexCduStationary();
            _check();
            if (!ReferenceEquals(_simConnect, _connection) || !Location.Connected || Location.title != _title)
                throw new OperationCanceledException("ELDADEX FO CDU aircraft or connection changed.");
        }

        /// <summary>
        /// Every read, including each poll inside TryWait, throws once the screen reports no power.
        /// </summary>
        private EldadexFoCduScreen Read()
        {
            var screen = ReadEldadexFoCdu(_connection, Check);
            if (!screen.Powered) throw new InvalidOperationException("ELDADEX FO CDU lost power during the operation.");
            return screen;
        }

        public bool IsOnPage(string expectedTitle)
        {
            var screen = Read();
            var title = screen.Lines[0].Trim();
            var onPage = string.Equals(title, expectedTitle, StringComparison.OrdinalIgnoreCase);
            LogEldadexCdu($"[ELDADEX FO CDU] Title '{title}', expected '{expectedTitle}': " +
                       (onPage ? "staying on current page." : "navigating via MENU > FS ACTIONS."));
            return onPage;
        }

        /// <summary>
        /// The do-while always takes at least one reading, even with a zero timeout. It polls every
        /// 100 ms and blocks the calling thread while it waits. When the match fails, last holds
        /// the final screen for the log message.
        /// </summary>
        private bool TryWait(Func<EldadexFoCduScreen, bool> match, TimeSpan timeout, out EldadexFoCduScreen? last)
        {
            var deadline = DateTime.UtcNow + timeout;
            last = null;
            do
            {
                Check();
                last = Read();
                if (match(last)) return true;
                Thread.Sleep(100);
            }
            while (DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>
        /// Allows 5 s. On failure it logs the full screen and throws, so the walkthrough stops at
        /// the step that failed.
        /// </summary>
        private EldadexFoCduScreen Wait(Func<EldadexFoCduScreen, bool> match, string expected)
        {
            if (TryWait(match, TimeSpan.FromSeconds(5), out var last)) return last!;
            LogEldadexCdu($"[ELDADEX FO CDU] Expected {expected}; screen:\n{last?.Text}");
            throw new InvalidOperationException(
                $"ELDADEX FO CDU did not confirm {expected}. Operation stopped; see connector log for screen text.");
        }

        /// <summary>
        /// Escalates in this order: the preferred key with 2 s to show MENU, then the alternate key
        /// with 2 s, then the preferred key again with 5 s, after which it throws. For example,
        /// with no remembered key, MENU is pressed first; if only MENU_Alt brings up the title,
        /// MENU_Alt becomes the preferred key and is remembered for this connection and title.
        /// </summary>
        private void PressMenu(int delay)
        {
            static bool IsMenu(EldadexFoCduScreen screen)
                => string.Equals(screen.Lines[0].Trim(), "MENU", StringComparison.OrdinalIgnoreCase);

            // The startup-verified position wins; an unverified PAC is tried first, once.
            var preferred = GetEldadex737RightCduConfirmedMenuKey(_connection, _title) ?? Events.ELDADEX_NG3_CDU_R_MENU;
            // Any preferred key other than MENU gets MENU as its alternate, so a remembered
            // MENU_Alt still falls back to MENU.
            var alternate = preferred == Events.ELDADEX_NG3_CDU_R_MENU ? Events.ELDADEX_NG3_CDU_R_MENU_Alt : Events.ELDADEX_NG3_CDU_R_MENU;

            PressEldadexNg3CduButton(preferred, delay);
            Check();
            if (!TryWait(IsMenu, TimeSpan.FromSeconds(2), out var after))
            {
                LogEldadexCdu($"[ELDADEX FO CDU] {preferred} did not produce the MENU title " +
                           $"(current title '{after?.Lines[0].Trim()}'); trying the alternate physical MENU position.");
                PressEldadexNg3CduButton(alternate, delay);
                Check();
                if (!TryWait(IsMenu, TimeSpan.FromSeconds(2), out after))
                {
                    LogEldadexCdu($"[ELDADEX FO CDU] Alternate MENU position did not confirm MENU " +
                               $"(current title '{after?.Lines[0].Trim()}'); retrying the preferred position once.");
                    PressEldadexNg3CduButton(preferred, delay);
                    Check();
                    if (!TryWait(IsMenu, TimeSpan.FromSeconds(5), out after))
                    {
                        LogEldadexCdu($"[ELDADEX FO CDU] Expected MENU page title; screen:\n{after?.Text}");
                        throw new InvalidOperationException(
                            "ELDADEX FO CDU did not confirm MENU page title. Operation stopped; see connector log for screen text.");
                    }
                }
                else
                {
                    preferred = alternate;
                }
            }
            RememberEldadex737RightCduMenuKey(_connection, _title, preferred);
            LogEldadexCdu($"[ELDADEX FO CDU] MENU title confirmed using {preferred}.");
            // Confirming the MENU title alone is not enough; the FS ACTIONS label must also appear
            // at LSK 5R before the press counts as done.
            RequireKeyLabel(5, true, "FS ACTIONS");
        }

        /// <summary>
        /// Attempt 1 runs the walkthrough as it is. If it fails with InvalidOperationException or
        /// TimeoutException, the cached fuel and payload page state is cleared. Attempt 2 then
        /// reads the screen, which also requires power, presses MENU and passes true to the
        /// walkthrough. Cancellation from Check is never caught, and a failure on attempt 2 is
        /// rethrown to the caller.
        /// </summary>
        public void RunWithRecovery(string operation, Action<bool> walkthrough)
        {
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                Check();
                try
                {
                    if (attempt == 2)
                    {
                        Read();
                        // Press hands MENU straight to PressMenu and returns, so the "FS ACTIONS"
                        // argument goes unused. PressMenu itself still requires that label at 5R.
                        Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                    }
                    walkthrough(attempt == 2);
                    Check();
                    if (attempt == 2) LogEldadexCdu($"[ELDADEX FO CDU] {operation}: recovery succeeded.");
                    break;
                }
                catch (Exception ex) when (attempt == 1 && (ex is InvalidOperationException || ex is TimeoutException))
                {
                    Check();
                    ClearEldadex737RightCduFuelPageState();
                    ClearEldadex737RightCduPayloadPageState();
                    LogEldadexCdu(
                        $"[ELDADEX FO CDU] {operation}: attempt 1/2 failed: {ex.Message}. " +
                        "Recovery attempt 2/2 will restart the page walkthrough from MENU.");
                }
            }
        }

        /// <summary>
        /// For NEXT_PAGE, the page is captured before the press and the wait lasts until it
        /// differs. When expected is given, the wait lasts until the page text contains it. Any
        /// other key with no expected text is sent without confirmation.
        /// </summary>
        public void Press(Events key, int delay, string? expected = null)
        {
            Check();
            if (key == Events.ELDADEX_NG3_CDU_R_MENU)
            {
                PressMenu(delay);
                return;
            }

            var oldPage = key == Events.ELDADEX_NG3_CDU_R_NEXT_PAGE ? Read().Page : null;
            PressEldadexNg3CduButton(key, delay);
            Check();
            if (expected is not null)
            {
                Wait(s => s.Page.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0, $"page containing {expected}");
            }
            else if (oldPage is not null)
            {
                Wait(s => s.Page != oldPage, "the next page");
            }
        }

        public void RequireKeyLabel(int number, bool right, params string[] labels)
        {
            Wait(s =>
            {
                var label = s.Lines[number * 2 - 1].Substring(right ? 12 : 0, 12) + " " +
                            s.Lines[number * 2].Substring(right ? 12 : 0, 12);
                return labels.Any(text => label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            }, $"LSK {number}{(right ? "R" : "L")} label {string.Join("/", labels)}");
        }

        /// <summary>
        /// The right side must read "RELEASE &gt;" and the left side "&lt; RELEASE", with optional
        /// spaces before the bracket, ignoring case.
        /// </summary>
        private static bool IsReleaseAction(string line, bool right)
            => Regex.IsMatch(line.Substring(right ? 12 : 0, 12).Trim(),
                right ? @"^RELEASE\s*>$" : @"^<\s*RELEASE$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Builds the enum member name from the side and the number; for example, 3 on the right
        /// gives ELDADEX_NG3_CDU_R_R3. Enum.Parse throws when no such member exists.
        /// </summary>
        private static Events ReleaseKey(int number, bool right)
            => Enum.Parse<Events>("ELDADEX_NG3_CDU_R_" + (right ? "R" : "L") + number);
    }

}
