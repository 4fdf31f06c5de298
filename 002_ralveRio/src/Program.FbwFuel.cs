/*
 * Fuel limits and the tank plan of the FlyByWire A32NX and A380X fuel writers (Program.Md11FbwFuel)
 * and of the web server's FBW fuel route (WebServer.AddonFuelChannels). The A32NX plan fills the
 * two outer cells evenly, then the two inner wing tanks evenly, then the centre tank, sized by the
 * tank capacities the simulator reports (Data.FuelTanksStatus) or, until they arrive, by the A320's
 * own tank volumes. The A380X takes totals only, as a share of its 323,546 L tank volume. Masses
 * and volumes convert at the 0.8 kg/L jet-fuel density the other tank writers use.
 */
using System;
using System.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Usable A380X fuel in kg: its 323,546 litres of tank volume at 0.8 kg/L.
        /// </summary>
        private const double FbwA380xMaxFuelKg = 323546.0 * 0.8;

        /// <summary>
        /// Upper end of the A380X EFB fuel slider in kg. The slider sets
        /// L:A32NX_FUEL_DESIRED_PERCENT, a percentage of FbwA380xMaxFuelKg, so 100 % is that mass.
        /// </summary>
        private const double FbwA380xEfbSliderLimitKg = FbwA380xMaxFuelKg;

        /// <summary>
        /// A320 tank volumes in US gallons, used until the simulator has reported capacities: each
        /// outer cell 880 L, each inner wing tank 6,924 L, the centre tank 8,250 L.
        /// </summary>
        private const double FbwA32nxFallbackOuterGallons = 880.0 / 3.78541;
        private const double FbwA32nxFallbackInnerGallons = 6924.0 / 3.78541;
        private const double FbwA32nxFallbackCenterGallons = 8250.0 / 3.78541;

        /// <summary>
        /// Converts kilograms of jet fuel to US gallons at 0.8 kg/L: 800 kg gives about 264.17.
        /// </summary>
        private static double KgToUsGallons(double kg)
        {
            return kg / 0.8 / 3.78541;
        }

        /// <summary>
        /// The five A32NX tank capacities in gallons: LEFTAUX and RIGHTAUX as the outer cells,
        /// LEFT and RIGHT as the inner wing tanks, and CENTER, from the simulator when all five
        /// report a positive capacity, otherwise the A320 volumes.
        /// </summary>
        private static FbwA32nxFuelCapacityGallons GetFbwA32nxFuelCapacityGallons()
        {
            double Reported(Data.FuelTank tank) =>
                Data.FuelTanksStatus.TryGetValue(tank, out var status) && double.IsFinite(status.Capacity) && status.Capacity > 0
                    ? KgToUsGallons(status.Capacity)
                    : 0.0;

            var live = new FbwA32nxFuelCapacityGallons
            {
                LeftOuter = Reported(Data.FuelTank.LEFTAUX),
                RightOuter = Reported(Data.FuelTank.RIGHTAUX),
                LeftInner = Reported(Data.FuelTank.LEFT),
                RightInner = Reported(Data.FuelTank.RIGHT),
                Center = Reported(Data.FuelTank.CENTER),
                UsingLiveSimData = true,
                UsingA380xTankMap = IsFbwA380xFuelTankMapActive()
            };
            if (live.LeftOuter > 0 && live.RightOuter > 0 && live.LeftInner > 0 && live.RightInner > 0 && live.Center > 0)
                return live;

            return new FbwA32nxFuelCapacityGallons
            {
                LeftOuter = FbwA32nxFallbackOuterGallons,
                RightOuter = FbwA32nxFallbackOuterGallons,
                LeftInner = FbwA32nxFallbackInnerGallons,
                RightInner = FbwA32nxFallbackInnerGallons,
                Center = FbwA32nxFallbackCenterGallons,
                UsingLiveSimData = false,
                UsingA380xTankMap = live.UsingA380xTankMap
            };
        }

        /// <summary>
        /// Splits desiredFuelKg over the A32NX tanks in gallons: the outer cells take an equal
        /// share up to the smaller one's capacity and any rest up to their own, then the inner wing
        /// tanks the same way, then the centre tank. A total above the capacity is capped at it.
        /// DesiredPercent is the planned total as a share of the capacity.
        /// </summary>
        private static FbwA32nxFuelPlanGallons BuildFbwA32nxFuelPlanGallons(double desiredFuelKg)
        {
            var capacity = GetFbwA32nxFuelCapacityGallons();
            double total = Math.Clamp(KgToUsGallons(Math.Max(0.0, desiredFuelKg)), 0.0, capacity.Total);
            double remaining = total;

            (double Left, double Right) FillPair(double leftCapacity, double rightCapacity)
            {
                double amount = Math.Min(remaining, leftCapacity + rightCapacity);
                double even = Math.Min(amount / 2.0, Math.Min(leftCapacity, rightCapacity));
                double left = even, right = even;
                double rest = amount - 2.0 * even;
                if (rest > 0)
                {
                    if (leftCapacity > rightCapacity) left += rest;
                    else right += rest;
                }
                remaining -= left + right;
                return (left, right);
            }

            var outer = FillPair(capacity.LeftOuter, capacity.RightOuter);
            var inner = FillPair(capacity.LeftInner, capacity.RightInner);
            double center = Math.Clamp(remaining, 0.0, capacity.Center);

            return new FbwA32nxFuelPlanGallons
            {
                Total = total,
                DesiredPercent = capacity.Total > 0 ? total / capacity.Total * 100.0 : 0.0,
                LeftOuter = outer.Left,
                RightOuter = outer.Right,
                LeftInner = inner.Left,
                RightInner = inner.Right,
                Center = center,
                TotalCapacity = capacity.Total,
                UsingLiveSimDataCapacities = capacity.UsingLiveSimData,
                UsingA380xTankMap = capacity.UsingA380xTankMap,
                FuelLayoutName = GetFbwFuelLayoutName(),
                OuterTankMapDescription = GetFbwOuterTankMapDescription()
            };
        }

        /// <summary>
        /// The most fuel the FBW route accepts in kg: FbwA380xMaxFuelKg on the A380X, the five
        /// A32NX tanks' capacity otherwise.
        /// </summary>
        public static double GetFbwA32nxMaxFuelKg()
        {
            if (IsFbwA380xFuelTankMapActive())
                return FbwA380xMaxFuelKg;
            return GetFbwA32nxFuelCapacityGallons().Total * 0.8 * 3.78541;
        }

        /// <summary>
        /// Upper end of the A380X EFB fuel slider in kg.
        /// </summary>
        public static double GetFbwA380xEfbSliderLimitKg()
        {
            return FbwA380xEfbSliderLimitKg;
        }

        /// <summary>
        /// Sum of the capacities the simulator reports for all eleven tank slots, which the
        /// A380X's eleven tanks occupy, in kg; 0 before the capacity packet has arrived. Reported
        /// alongside the A380X totals for comparison.
        /// </summary>
        public static double GetFbwA380xMappedSimDataFuelCapacityKg()
        {
            return Data.FuelTanksStatus.Values
                .Where(status => double.IsFinite(status.Capacity) && status.Capacity > 0)
                .Sum(status => status.Capacity);
        }
    }
}
