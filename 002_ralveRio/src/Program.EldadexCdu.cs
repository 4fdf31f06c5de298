/*
 * The fixed numbers and the session state of the ELDADEX airliner CDU automation, and the few
 * steps the ground-equipment flows take on the 737 first officer's CDU. The add-on accepts its
 * cockpit keys as custom simulator events numbered from its first third-party event id, 69632
 * (the door events of Eldadex737DoorEvents are that base plus the add-on's door offsets, for
 * example 83637 for the forward left door), and takes a left click and a left release as the
 * event parameter. Its SDK publishes the aircraft model and weight unit in named client-data
 * areas. The ground-equipment flows open a verified FO CDU session, bring the CDU to the first
 * Ground Services page (MENU > FS ACTIONS > GROUND SERVICES, titled AIRPLANE SERVICE 1/N) and
 * press one labelled key there; the GSX preparation releases every RELEASE key of the later
 * Ground Services pages. The definition connections remember which SimConnect session a data
 * definition was registered on, so a new session registers it again.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>Kilograms to pounds, the factor the CDU and EFB entries in pounds use.</summary>
        private const double KgToLb = 2.20462262185;

        /// <summary>Event parameter of a left mouse press on a CDU key.</summary>
        private const uint ELDADEX_MOUSE_FLAG_LEFTSINGLE = 0x20000000;
        /// <summary>Event parameter of the left mouse release that completes a CDU key click.</summary>
        private const uint ELDADEX_MOUSE_FLAG_LEFTRELEASE = 0x00020000;

        /// <summary>Client-data area name of the ELDADEX 737 SDK data broadcast.</summary>
        private const string ELDADEX_NG3_DATA_NAME = "ELDADEX_NG3_Data";
        /// <summary>Client-data area name of the ELDADEX 777 SDK data broadcast.</summary>
        private const string ELDADEX_777_DATA_NAME = "ELDADEX_777X_Data";
        /// <summary>
        /// Byte offset of the aircraft model (2 bytes) and the weight-unit flag (1 byte) that follows
        /// it in the ELDADEX 737 SDK data area.
        /// </summary>
        private const uint ELDADEX_NG3_MODEL_AND_WEIGHT_OFFSET = 2148u;
        /// <summary>Byte offset of the weight-unit flag in the ELDADEX 777 SDK data area.</summary>
        private const uint ELDADEX_777_WEIGHT_IN_KG_OFFSET = 3286u;

        // ELDADEX 737 right (first officer's) CDU keys: 69632 + 606 is LSK 1L of that CDU, and the
        // other keys follow the add-on's key order (six left LSKs, six right LSKs, the page keys,
        // the digits 1 to 9, DOT, 0, the letters and CLR).
        private const uint EVT_CDU_R_L1 = 69632u + 606u;
        private const uint EVT_CDU_R_L2 = 69632u + 607u;
        private const uint EVT_CDU_R_L3 = 69632u + 608u;
        private const uint EVT_CDU_R_L4 = 69632u + 609u;
        private const uint EVT_CDU_R_L5 = 69632u + 610u;
        private const uint EVT_CDU_R_L6 = 69632u + 611u;
        private const uint EVT_CDU_R_R1 = 69632u + 612u;
        private const uint EVT_CDU_R_R2 = 69632u + 613u;
        private const uint EVT_CDU_R_R3 = 69632u + 614u;
        private const uint EVT_CDU_R_R4 = 69632u + 615u;
        private const uint EVT_CDU_R_R5 = 69632u + 616u;
        private const uint EVT_CDU_R_R6 = 69632u + 617u;
        private const uint EVT_CDU_R_MENU = 69632u + 623u;
        private const uint EVT_CDU_R_NEXT_PAGE = 69632u + 632u;
        private const uint EVT_CDU_R_1 = 69632u + 633u;
        private const uint EVT_CDU_R_2 = 69632u + 634u;
        private const uint EVT_CDU_R_3 = 69632u + 635u;
        private const uint EVT_CDU_R_4 = 69632u + 636u;
        private const uint EVT_CDU_R_5 = 69632u + 637u;
        private const uint EVT_CDU_R_6 = 69632u + 638u;
        private const uint EVT_CDU_R_7 = 69632u + 639u;
        private const uint EVT_CDU_R_8 = 69632u + 640u;
        private const uint EVT_CDU_R_9 = 69632u + 641u;
        private const uint EVT_CDU_R_DOT = 69632u + 642u;
        private const uint EVT_CDU_R_0 = 69632u + 643u;
        private const uint EVT_CDU_R_CLR = 69632u + 674u;
        /// <summary>
        /// The MENU key of the FANS-2B CDU layout, which sits where the standard layout has no key;
        /// PressMenu tries it when the standard MENU key does not bring up the MENU page.
        /// </summary>
        private const uint EVT_CDU_R_MENU_FANS_2B = 69632u + 675u;

        // ELDADEX 737 door and airstair toggles, the same numbers as Eldadex737DoorEvents.
        private const uint EVT_DOOR_FWD_L = 69632u + 14005u;
        private const uint EVT_DOOR_AFT_L = 69632u + 14007u;
        private const uint EVT_DOOR_CARGO_FWD = 69632u + 14013u;
        private const uint EVT_DOOR_CARGO_AFT = 69632u + 14014u;
        private const uint EVT_DOOR_CARGO_MAIN = 69632u + 14015u;
        private const uint EVT_DOOR_AIRSTAIR = 69632u + 14017u;

        // ELDADEX 777 centre CDU keys: 69632 + 474 is its LSK 1L, in the 777's key order.
        private const uint EVT_777_CDU_C_L1 = 69632u + 474u;
        private const uint EVT_777_CDU_C_R6 = 69632u + 485u;
        private const uint EVT_777_CDU_C_MENU = 69632u + 497u;
        private const uint EVT_777_CDU_C_1 = 69632u + 501u;
        private const uint EVT_777_CDU_C_2 = 69632u + 502u;
        private const uint EVT_777_CDU_C_3 = 69632u + 503u;
        private const uint EVT_777_CDU_C_4 = 69632u + 504u;
        private const uint EVT_777_CDU_C_5 = 69632u + 505u;
        private const uint EVT_777_CDU_C_6 = 69632u + 506u;
        private const uint EVT_777_CDU_C_7 = 69632u + 507u;
        private const uint EVT_777_CDU_C_8 = 69632u + 508u;
        private const uint EVT_777_CDU_C_9 = 69632u + 509u;
        private const uint EVT_777_CDU_C_0 = 69632u + 511u;
        private const uint EVT_777_CDU_C_CLR = 69632u + 542u;

        /// <summary>
        /// The SimConnect session the 737 model/unit client-data definition was registered on;
        /// replies from any other session are ignored. Cleared when a session ends.
        /// </summary>
        private static SimConnect? _eldadexNg3DefinitionConnection;
        /// <summary>The session the FO CDU screen definition was registered on.</summary>
        private static SimConnect? _eldadexFoCduDefinitionConnection;

        /// <summary>
        /// The MENU key position confirmed on the right CDU, with the session it was confirmed on
        /// (its aircraft title is _eldadexNg3ConfirmedMenuKeyTitle); null until one is confirmed.
        /// </summary>
        private static Events? _eldadexNg3ConfirmedMenuKey;
        private static SimConnect? _eldadexNg3ConfirmedMenuKeyConnection;

        /// <summary>
        /// The CDU health check: the session it belongs to, whether a background read is running,
        /// the failed reads in a row, and a revision every reset bumps so a read started before the
        /// reset is not recorded. Guarded by _aircraftIdentityLock; the revision is also read with
        /// Interlocked from the background read.
        /// </summary>
        private static SimConnect? _eldadexCduHealthConnection;
        private static bool _eldadexCduHealthBusy;
        private static int _eldadexCduHealthConsecutiveFailures;
        private static long _eldadexCduHealthRevision;

        /// <summary>
        /// What the last successful PAYLOAD entry left on the right CDU: the operation and session
        /// it ran in, and a revision every clear bumps, so an entry that finishes after a clear
        /// does not record a stale page. Guarded by _eldadexNg3RightCduFuelPageStateLock.
        /// </summary>
        private static long _eldadexPayloadPageRevision;
        private static long _eldadexPayloadPageOperation;
        private static SimConnect? _eldadexPayloadPageConnection;

        /// <summary>
        /// Opens a verified session on the ELDADEX 737 FO CDU for the loaded aircraft: the screen
        /// must read back powered before any key is sent. Every step of the session also runs the
        /// ambient operation check, so a cancelled or replaced operation stops it.
        /// </summary>
        private static EldadexFoCduSession OpenEldadex737FoCduSessionAsync()
        {
            return new EldadexFoCduSession(CheckArrival);
        }

        /// <summary>
        /// Brings the FO CDU to the first Ground Services page, where the chocks and the GPU are
        /// switched: it stays when AIRPLANE SERVICE 1/N is already shown, otherwise it goes MENU &gt;
        /// FS ACTIONS &gt; GROUND SERVICES with every key confirmed on the screen.
        /// </summary>
        private static void EnsureEldadex737RightCduFuelService()
        {
            OpenEldadex737FoCduSessionAsync().OpenGroundServices();
        }

        /// <summary>
        /// Presses the key of the chocks (LSK 6R) or of the GPU (LSK 2L) once on the first Ground
        /// Services page, after checking the page and the key's label. The press toggles the
        /// equipment; the caller confirms the result from the aircraft's L:vars.
        /// </summary>
        private static void ToggleRightCduExternalService(EldadexFoCduSession cdu, bool chocks)
        {
            cdu.ToggleExternalService(chocks);
        }

        /// <summary>
        /// Sends one right-CDU key on a pool thread, only while connection is still the live
        /// session. MENU goes to the MENU position already confirmed for this session and aircraft,
        /// when there is one.
        /// </summary>
        private static Task SendEldadexCduKeyAsync(SimConnect connection, Events key)
        {
            return Task.Run(() =>
            {
                if (!ReferenceEquals(connection, _simConnect))
                    throw new OperationCanceledException("ELDADEX CDU key not sent: the SimConnect session changed.");
                var sent = key == Events.ELDADEX_NG3_CDU_R_MENU
                    ? GetEldadex737RightCduConfirmedMenuKey(connection, Location.title ?? "") ?? key
                    : key;
                PressEldadexNg3CduButton(sent, 450);
            });
        }

        /// <summary>
        /// Releases, once, every ground service the aircraft placed itself on Ground Services pages
        /// 2 onward, so GSX can bring its own equipment, and parks the CDU at MENU. The CDU must
        /// already show AIRPLANE SERVICE 1/N; page 1 (GPU, chocks) is left as it is.
        /// </summary>
        private static void DeselectEldadexFoRightCduSuppressUpdate()
        {
            OpenEldadex737FoCduSessionAsync().ReleaseGroundServicesPages();
        }

        private sealed partial class EldadexFoCduSession
        {
            /// <summary>
            /// Shows the first Ground Services page. Navigation is skipped when it is already on
            /// screen; otherwise MENU, FS ACTIONS (5R) and GROUND SERVICES (1R) are pressed, each
            /// after its label is confirmed, and page 1 must then appear.
            /// </summary>
            public void OpenGroundServices()
            {
                if (IsGroundServicesPage(Read(), 1))
                {
                    LogEldadexCdu("[ELDADEX Equipment] AIRPLANE SERVICE page 1 already shown; navigation skipped.");
                    return;
                }
                Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                RequireKeyLabel(5, true, "FS ACTIONS");
                Press(Events.ELDADEX_NG3_CDU_R_R5, 450, "FS ACTIONS");
                RequireKeyLabel(1, true, "GROUND", "SERVICE");
                Press(Events.ELDADEX_NG3_CDU_R_R1, 600);
                Wait(s => IsGroundServicesPage(s, 1), "AIRPLANE SERVICE page 1");
            }

            /// <summary>
            /// Sends the chocks key (6R) or the GPU key (2L) once, only while AIRPLANE SERVICE page
            /// 1 is shown and the key carries the matching label.
            /// </summary>
            public void ToggleExternalService(bool chocks)
            {
                Wait(s => IsGroundServicesPage(s, 1), "AIRPLANE SERVICE page 1");
                if (chocks)
                    RequireKeyLabel(6, true, "CHOCK");
                else
                    RequireKeyLabel(2, false, "GPU", "POWER");
                var key = chocks ? Events.ELDADEX_NG3_CDU_R_R6 : Events.ELDADEX_NG3_CDU_R_L2;
                LogEldadexCdu($"[ELDADEX Equipment] Sending {(chocks ? "chocks (LSK 6R)" : "GPU (LSK 2L)")} once.");
                Press(key, 600);
            }
        }
    }
}
