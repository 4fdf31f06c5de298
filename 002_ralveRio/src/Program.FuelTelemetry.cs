/*
 * The fuel state the SimConnect telemetry loop keeps: the fuel system packet's total fuel weight
 * (reconciled with an accurate DFMC reading when one has been captured) and its tank quantities,
 * the planned fuel of the SimBrief plan the program flies, the checks the preflight completion
 * signals make on them, and the simulator variable behind each Data.FuelTank for the tank writer.
 */
using System;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Total fuel weight of the last fuel system packet, plus the DFMC reconciliation offset
        /// when one applied; null until the first packet.
        /// </summary>
        internal static double? GlobalTotalFuelWeight;

        /// <summary>Tank quantities of the last fuel system packet, as the packet reports them.</summary>
        internal static double GlobalLeftMainFuelQuantity;
        internal static double GlobalLeftAuxiliaryFuelQuantity;
        internal static double GlobalLeftTipFuelQuantity;
        internal static double GlobalCenterFuelQuantity;
        internal static double GlobalRightMainFuelQuantity;
        internal static double GlobalRightAuxiliaryFuelQuantity;
        internal static double GlobalRightTipFuelQuantity;

        /// <summary>
        /// Total fuel in kg from an accurate DFMC readback; null while none has been captured.
        /// </summary>
        internal static double? _dfmcTotalFuelWeightKg;

        /// <summary>
        /// True once an accurate DFMC fuel quantity has been captured, so fuel used can be logged
        /// from it rather than estimated.
        /// </summary>
        internal static bool HasCapturedAccurateDfmcFuelQuantity => _dfmcTotalFuelWeightKg.HasValue;

        /// <summary>
        /// Planned ramp fuel in kg of the SimBrief plan the program flies; 0 while no plan has
        /// been applied.
        /// </summary>
        internal static double plannedRampFuelKg;

        /// <summary>
        /// True when a low remaining-fuel reading can be believed: it is a finite, non-negative
        /// number and the tank quantities of the same packet agree that the tanks are empty (their
        /// sum is at most 1). A zero total next to tanks that still hold fuel is a bad packet, not
        /// an aircraft that ran dry.
        /// </summary>
        internal static bool IsPlausibleLowFuelRemaining(double remainingFuelKg)
        {
            if (!double.IsFinite(remainingFuelKg) || remainingFuelKg < 0)
                return false;

            double tanks = GlobalLeftMainFuelQuantity + GlobalLeftAuxiliaryFuelQuantity + GlobalLeftTipFuelQuantity
                + GlobalCenterFuelQuantity
                + GlobalRightMainFuelQuantity + GlobalRightAuxiliaryFuelQuantity + GlobalRightTipFuelQuantity;
            return double.IsFinite(tanks) && tanks >= 0 && tanks <= 1.0;
        }

        /// <summary>
        /// The SimConnect variable that holds the fill level of the tank, the same variables the
        /// fill-level data definition reads.
        /// </summary>
        internal static string MapFuelTankToSimVar(Data.FuelTank tank)
        {
            switch (tank)
            {
                case Data.FuelTank.CENTER: return "FUEL TANK CENTER QUANTITY";
                case Data.FuelTank.CENTER2: return "FUEL TANK CENTER2 QUANTITY";
                case Data.FuelTank.CENTER3: return "FUEL TANK CENTER3 QUANTITY";
                case Data.FuelTank.EXTERNAL1: return "FUEL TANK EXTERNAL1 QUANTITY";
                case Data.FuelTank.EXTERNAL2: return "FUEL TANK EXTERNAL2 QUANTITY";
                case Data.FuelTank.LEFTAUX: return "FUEL TANK LEFT AUX QUANTITY";
                case Data.FuelTank.LEFT: return "FUEL TANK LEFT MAIN QUANTITY";
                case Data.FuelTank.LEFTTIP: return "FUEL TANK LEFT TIP QUANTITY";
                case Data.FuelTank.RIGHTAUX: return "FUEL TANK RIGHT AUX QUANTITY";
                case Data.FuelTank.RIGHT: return "FUEL TANK RIGHT MAIN QUANTITY";
                case Data.FuelTank.RIGHTTIP: return "FUEL TANK RIGHT TIP QUANTITY";
                default: throw new ArgumentOutOfRangeException(nameof(tank), tank, "Unknown fuel tank.");
            }
        }
    }
}
