/*
 * Computes the angle between true north and the horizontal magnetic field from a
 * spherical-harmonic model held in a text table. A static constructor parses the table once into
 * four read-only arrays, each indexed by degree and order. GetDeclination first turns the geodetic
 * position into a geocentric radius and latitude and moves every coefficient linearly to the
 * requested date. It then sums the north, east and vertical field terms, using
 * BuildLegendreFunctions for the latitude terms and CalculatePolarEastField when the east sum
 * cannot be divided by the cosine of latitude. Last, it rotates north back into the geodetic frame
 * and returns the angle in degrees.
 */
using System;
using System.Globalization;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Holds the parsed model arrays as static read-only state, so every call reads the same
        /// coefficients and no call writes to them.
        /// </summary>
        private static class WorldMagneticModel2025
        {
            /// <summary>
            /// Sets the size of every triangular array and the upper bound of every degree loop; a
            /// table row above this degree would index past the arrays.
            /// </summary>
            private const int MaximumDegree = 12;
            private const double Epoch = 2025.0;
            private const double SemiMajorAxisKm = 6378.137;
            private const double SemiMinorAxisKm = 6356.7523142;
            private const double ReferenceRadiusKm = 6371.2;

            /// <summary>
            /// Triangular storage: degree n, order m lives at n(n+1)/2 + m, so degree 12 needs 91
            /// slots. Slot 0 is never read by the field sums because they start at degree 1.
            /// </summary>
            private static readonly double[] MainG = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
            private static readonly double[] MainH = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
            private static readonly double[] RateG = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
            private static readonly double[] RateH = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];

            /// <summary>
            /// Each row is degree, order, main G, main H, rate G, rate H. The rates are multiplied
            /// by years from Epoch to shift the main values in time.
            /// </summary>
            private const string Coefficients = @"
1 0 -29351.8 0.0 12.0 0.0
1 1 -1410.8 4545.4 9.7 -21.5
2 0 -2556.6 0.0 -11.6 0.0
2 1 2951.1 -3133.6 -5.2 -27.7
2 2 1649.3 -815.1 -8.0 -12.1
3 0 1361.0 0.0 -1.3 0.0
3 1 -2404.1 -56.6 -4.2 4.0
3 2 1243.8 237.5 0.4 -0.3
3 3 453.6 -549.5 -15.6 -4.1
4 0 895.0 0.0 -1.6 0.0
4 1 799.5 278.6 -2.4 -1.1
4 2 55.7 -133.9 -6.0 4.1
4 3 -281.1 212.0 5.6 1.6
4 4 12.1 -375.6 -7.0 -4.4
5 0 -233.2 0.0 0.6 0.0
5 1 368.9 45.4 1.4 -0.5
5 2 187.2 220.2 0.0 2.2
5 3 -138.7 -122.9 0.6 0.4
5 4 -142.0 43.0 2.2 1.7
5 5 20.9 106.1 0.9 1.9
6 0 64.4 0.0 -0.2 0.0
6 1 63.8 -18.4 -0.4 0.3
6 2 76.9 16.8 0.9 -1.6
6 3 -115.7 48.8 1.2 -0.4
6 4 -40.9 -59.8 -0.9 0.9
6 5 14.9 10.9 0.3 0.7
6 6 -60.7 72.7 0.9 0.9
7 0 79.5 0.0 0.0 0.0
7 1 -77.0 -48.9 -0.1 0.6
7 2 -8.8 -14.4 -0.1 0.5
7 3 59.3 -1.0 0.5 -0.8
7 4 15.8 23.4 -0.1 0.0
7 5 2.5 -7.4 -0.8 -1.0
7 6 -11.1 -25.1 -0.8 0.6
7 7 14.2 -2.3 0.8 -0.2
8 0 23.2 0.0 -0.1 0.0
8 1 10.8 7.1 0.2 -0.2
8 2 -17.5 -12.6 0.0 0.5
8 3 2.0 11.4 0.5 -0.4
8 4 -21.7 -9.7 -0.1 0.4
8 5 16.9 12.7 0.3 -0.5
8 6 15.0 0.7 0.2 -0.6
8 7 -16.8 -5.2 0.0 0.3
8 8 0.9 3.9 0.2 0.2
9 0 4.6 0.0 0.0 0.0
9 1 7.8 -24.8 -0.1 -0.3
9 2 3.0 12.2 0.1 0.3
9 3 -0.2 8.3 0.3 -0.3
9 4 -2.5 -3.3 -0.3 0.3
9 5 -13.1 -5.2 0.0 0.2
9 6 2.4 7.2 0.3 -0.1
9 7 8.6 -0.6 -0.1 -0.2
9 8 -8.7 0.8 0.1 0.4
9 9 -12.9 10.0 -0.1 0.1
10 0 -1.3 0.0 0.1 0.0
10 1 -6.4 3.3 0.0 0.0
10 2 0.2 0.0 0.1 0.0
10 3 2.0 2.4 0.1 -0.2
10 4 -1.0 5.3 0.0 0.1
10 5 -0.6 -9.1 -0.3 -0.1
10 6 -0.9 0.4 0.0 0.1
10 7 1.5 -4.2 -0.1 0.0
10 8 0.9 -3.8 -0.1 -0.1
10 9 -2.7 0.9 0.0 0.2
10 10 -3.9 -9.1 0.0 0.0
11 0 2.9 0.0 0.0 0.0
11 1 -1.5 0.0 0.0 0.0
11 2 -2.5 2.9 0.0 0.1
11 3 2.4 -0.6 0.0 0.0
11 4 -0.6 0.2 0.0 0.1
11 5 -0.1 0.5 -0.1 0.0
11 6 -0.6 -0.3 0.0 0.0
11 7 -0.1 -1.2 0.0 0.1
11 8 1.1 -1.7 -0.1 0.0
11 9 -1.0 -2.9 -0.1 0.0
11 10 -0.2 -1.8 -0.1 0.0
11 11 2.6 -2.3 -0.1 0.0
12 0 -2.0 0.0 0.0 0.0
12 1 -0.2 -1.3 0.0 0.0
12 2 0.3 0.7 0.0 0.0
12 3 1.2 1.0 0.0 -0.1
12 4 -1.3 -1.4 0.0 0.1
12 5 0.6 0.0 0.0 0.0
12 6 0.6 0.6 0.1 0.0
12 7 0.5 -0.1 0.0 0.0
12 8 -0.1 0.8 0.0 0.0
12 9 -0.4 0.1 0.0 0.0
12 10 -0.2 -1.0 -0.1 0.0
12 11 -1.3 0.1 0.0 0.0
12 12 -0.7 0.2 -0.1 -0.1";

            /// <summary>
            /// Runs once before the first call. A malformed row makes int.Parse or double.Parse
            /// throw here, and .NET then rethrows that as TypeInitializationException on every
            /// later use of the class.
            /// </summary>
            static WorldMagneticModel2025()
            {
                foreach (string row in Coefficients.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] columns = row.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int degree = int.Parse(columns[0], CultureInfo.InvariantCulture);
                    int order = int.Parse(columns[1], CultureInfo.InvariantCulture);
                    // Example: degree 2, order 1 gives 2*3/2 + 1 = 4, directly after the three
                    // slots of degree 1.
                    int index = (degree * (degree + 1) / 2) + order;
                    MainG[index] = double.Parse(columns[2], CultureInfo.InvariantCulture);
                    MainH[index] = double.Parse(columns[3], CultureInfo.InvariantCulture);
                    RateG[index] = double.Parse(columns[4], CultureInfo.InvariantCulture);
                    RateH[index] = double.Parse(columns[5], CultureInfo.InvariantCulture);
                }
            }

            public static double GetDeclination(double latitude, double longitude, double altitudeKm, DateTime date)
            {
                var yearStart = new DateTime(date.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var yearEnd = yearStart.AddYears(1);
                // Decimal year relative to the model epoch; dividing by the true year length
                // handles leap years. Example: midnight on 2 July 2025 is 182 of 365 days in,
                // giving about 0.499.
                double yearsFromEpoch = date.Year + (((date - yearStart).TotalSeconds) / (yearEnd - yearStart).TotalSeconds) - Epoch;
                double latitudeRadians = latitude * Math.PI / 180.0;
                double longitudeRadians = longitude * Math.PI / 180.0;
                double cosLatitude = Math.Cos(latitudeRadians);
                double sinLatitude = Math.Sin(latitudeRadians);
                // Converts geodetic latitude and altitude to Cartesian x and z on the ellipsoid
                // and then to a geocentric radius and latitude. At latitude 0, z is 0, radius is
                // SemiMajorAxisKm plus altitude, and the geocentric latitude is 0.
                double eccentricitySquared = 1.0 - ((SemiMinorAxisKm * SemiMinorAxisKm) / (SemiMajorAxisKm * SemiMajorAxisKm));
                double earthRadius = SemiMajorAxisKm / Math.Sqrt(1.0 - (eccentricitySquared * sinLatitude * sinLatitude));
                double x = (earthRadius + altitudeKm) * cosLatitude;
                double z = (((earthRadius * (1.0 - eccentricitySquared))) + altitudeKm) * sinLatitude;
                double radius = Math.Sqrt((x * x) + (z * z));
                double geocentricLatitude = Math.Asin(z / radius);
                double sinGeocentricLatitude = Math.Sin(geocentricLatitude);
                double cosGeocentricLatitude = Math.Cos(geocentricLatitude);

                // The first array holds the normalized functions of sin(geocentric latitude); the
                // second holds their latitude derivatives, which drive the north term.
                var (schmidtLegendre, maximumDegreeLegendre) = BuildLegendreFunctions(sinGeocentricLatitude);
                double[] cosMultipleLongitude = new double[MaximumDegree + 1];
                double[] sinMultipleLongitude = new double[MaximumDegree + 1];
                double cosLongitude = Math.Cos(longitudeRadians);
                double sinLongitude = Math.Sin(longitudeRadians);
                cosMultipleLongitude[0] = 1.0;
                cosMultipleLongitude[1] = cosLongitude;
                sinMultipleLongitude[1] = sinLongitude;
                // Builds cos(mλ) and sin(mλ) by angle addition from the previous order.
                // sinMultipleLongitude[0] keeps its default 0, so order 0 adds no H term.
                for (int multipleOrder = 2; multipleOrder <= MaximumDegree; multipleOrder++)
                {
                    cosMultipleLongitude[multipleOrder] = (cosMultipleLongitude[multipleOrder - 1] * cosLongitude) - (sinMultipleLongitude[multipleOrder - 1] * sinLongitude);
                    sinMultipleLongitude[multipleOrder] = (cosMultipleLongitude[multipleOrder - 1] * sinLongitude) + (sinMultipleLongitude[multipleOrder - 1] * cosLongitude);
                }

                double relativeRadius = ReferenceRadiusKm / radius;
                double[] relativeRadiusPower = new double[MaximumDegree + 1];
                // Index 0 already holds the square of the ratio, so entry n is (ReferenceRadiusKm
                // / radius)^(n+2); for degree 1 that is the cube.
                relativeRadiusPower[0] = relativeRadius * relativeRadius;
                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    relativeRadiusPower[degree] = relativeRadiusPower[degree - 1] * relativeRadius;
                }

                double northComponent = 0.0;
                double eastComponent = 0.0;
                double verticalComponent = 0.0;
                // Sums every degree-order term. The factor (degree + 1) scales the vertical term,
                // the factor order scales the east term (so order 0 adds nothing east), and the
                // derivative array scales the north term.
                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    for (int order = 0; order <= degree; order++)
                    {
                        int index = (degree * (degree + 1) / 2) + order;
                        double gauss = MainG[index] + (yearsFromEpoch * RateG[index]);
                        double hGauss = MainH[index] + (yearsFromEpoch * RateH[index]);
                        double temporary = (gauss * cosMultipleLongitude[order]) + (hGauss * sinMultipleLongitude[order]);
                        verticalComponent -= relativeRadiusPower[degree] * temporary * (degree + 1) * schmidtLegendre[index];
                        eastComponent += relativeRadiusPower[degree] * ((gauss * sinMultipleLongitude[order]) - (hGauss * cosMultipleLongitude[order])) * order * schmidtLegendre[index];
                        northComponent -= relativeRadiusPower[degree] * temporary * maximumDegreeLegendre[index];
                    }
                }

                // The east sum carries a hidden factor of cos latitude that must be divided out.
                // Near a pole that division would blow up, so the east field is summed again from
                // the order-1 terms, which are the only ones whose contribution stays finite
                // there.
                if (Math.Abs(cosGeocentricLatitude) > 1e-10)
                {
                    eastComponent /= cosGeocentricLatitude;
                }
                else
                {
                    eastComponent = CalculatePolarEastField(sinGeocentricLatitude, relativeRadiusPower, sinMultipleLongitude[1], cosMultipleLongitude[1], yearsFromEpoch);
                }

                // Rotates the geocentric north and vertical parts by the small angle between the
                // two latitudes, so north is measured along the geodetic meridian.
                double geodeticOffset = geocentricLatitude - latitudeRadians;
                double geodeticNorth = (northComponent * Math.Cos(geodeticOffset)) - (verticalComponent * Math.Sin(geodeticOffset));
                // Positive when the horizontal field points east of true north; Atan2 keeps the
                // result within -180 to 180 degrees.
                return Math.Atan2(eastComponent, geodeticNorth) * 180.0 / Math.PI;
            }

            /// <summary>
            /// x is the sine of latitude and y is its cosine. Raw functions are built by recurrence
            /// in the first pass, Schmidt factors in the second, and both arrays are scaled in the
            /// third.
            /// </summary>
            private static (double[] Schmidt, double[] MaximumDegree) BuildLegendreFunctions(double x)
            {
                double y = Math.Sqrt((1.0 - x) * (1.0 + x));
                double[] legendre = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
                double[] maximumDegreeDerivative = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
                double[] schmidtScale = new double[(MaximumDegree + 1) * (MaximumDegree + 2) / 2];
                legendre[0] = 1.0;
                schmidtScale[0] = 1.0;

                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    for (int order = 0; order <= degree; order++)
                    {
                        int index = degree * (degree + 1) / 2 + order;
                        // Diagonal terms come only from the previous diagonal. Terms with order
                        // one below degree use a single step because the two-below slot does not
                        // exist; all others use the three-term recurrence.
                        if (degree == order)
                        {
                            int previousDegreeDiagonal = ((degree - 1) * degree / 2) + order - 1;
                            legendre[index] = y * legendre[previousDegreeDiagonal];
                            maximumDegreeDerivative[index] = (y * maximumDegreeDerivative[previousDegreeDiagonal]) + (x * legendre[previousDegreeDiagonal]);
                        }
                        else if (degree == 1 && order == 0)
                        {
                            int sameDegreePreviousOrder = ((degree - 1) * degree / 2) + order;
                            legendre[index] = x * legendre[sameDegreePreviousOrder];
                            maximumDegreeDerivative[index] = (x * maximumDegreeDerivative[sameDegreePreviousOrder]) - (y * legendre[sameDegreePreviousOrder]);
                        }
                        else
                        {
                            int sameDegreePreviousOrder = ((degree - 1) * degree / 2) + order;
                            if (order > degree - 2)
                            {
                                legendre[index] = x * legendre[sameDegreePreviousOrder];
                                maximumDegreeDerivative[index] = (x * maximumDegreeDerivative[sameDegreePreviousOrder]) - (y * legendre[sameDegreePreviousOrder]);
                            }
                            else
                            {
                                int twoDegreesBelow = ((degree - 2) * (degree - 1) / 2) + order;
                                // Example for degree 2, order 0: factor (1 - 0)/(3*1) = 1/3, so
                                // the raw value is x² - 1/3. Scaling by 1.5 then gives 1.5x² -
                                // 0.5.
                                double recurrenceFactor = (((degree - 1.0) * (degree - 1.0)) - (order * order)) / (((2.0 * degree) - 1.0) * ((2.0 * degree) - 3.0));
                                legendre[index] = (x * legendre[sameDegreePreviousOrder]) - (recurrenceFactor * legendre[twoDegreesBelow]);
                                maximumDegreeDerivative[index] = (x * maximumDegreeDerivative[sameDegreePreviousOrder]) - (y * legendre[sameDegreePreviousOrder]) - (recurrenceFactor * maximumDegreeDerivative[twoDegreesBelow]);
                            }
                        }
                    }
                }

                // Order 0 factors grow by (2n - 1)/n, and each further order multiplies by a
                // square root with an extra 2 for order 1. Example for degree 2: 1.5, then about
                // 1.732, then about 0.866.
                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    int index = (degree * (degree + 1)) / 2;
                    int previousDegreeOrderZero = (degree - 1) * degree / 2;
                    schmidtScale[index] = schmidtScale[previousDegreeOrderZero] * ((2.0 * degree) - 1.0) / degree;
                    for (int order = 1; order <= degree; order++)
                    {
                        index = (degree * (degree + 1)) / 2 + order;
                        int previousOrder = index - 1;
                        schmidtScale[index] = schmidtScale[previousOrder] * Math.Sqrt(((degree - order + 1.0) * (order == 1 ? 2.0 : 1.0)) / (degree + order));
                    }
                }

                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    for (int order = 0; order <= degree; order++)
                    {
                        int index = degree * (degree + 1) / 2 + order;
                        legendre[index] *= schmidtScale[index];
                        // The derivative is negated as well as scaled, which sets the sign
                        // convention the north sum in GetDeclination expects.
                        maximumDegreeDerivative[index] *= -schmidtScale[index];
                    }
                }

                return (legendre, maximumDegreeDerivative);
            }

            /// <summary>
            /// Rebuilds only the order-1 functions, with sinPhi as the argument, reusing the same
            /// recurrence and Schmidt factors. It returns an east sum that needs no division by
            /// cosine.
            /// </summary>
            private static double CalculatePolarEastField(double sinPhi, double[] relativeRadiusPower, double sinLongitude, double cosLongitude, double yearsFromEpoch)
            {
                double result = 0.0;
                double schmidtScale = 1.0;
                double[] northDerivative = new double[MaximumDegree + 1];
                northDerivative[0] = 1.0;
                for (int degree = 1; degree <= MaximumDegree; degree++)
                {
                    int index = degree * (degree + 1) / 2 + 1;
                    double product = schmidtScale * ((2.0 * degree) - 1.0) / degree;
                    // Equals the order-1 Schmidt factor from BuildLegendreFunctions: the order-0
                    // product times sqrt(2n/(n+1)).
                    double componentScale = product * Math.Sqrt(2.0 * degree / (degree + 1.0));
                    schmidtScale = product;
                    if (degree == 1)
                    {
                        // Degree 1 has no term two below it, so the recurrence is seeded from the
                        // value at degree 0.
                        northDerivative[degree] = northDerivative[degree - 1];
                    }
                    else
                    {
                        // The same recurrence factor as the general case with order fixed at 1:
                        // ((n-1)² - 1)/((2n-1)(2n-3)).
                        double recurrenceFactor = ((degree - 1.0) * (degree - 1.0) - 1.0) / (((2.0 * degree) - 1.0) * ((2.0 * degree) - 3.0));
                        northDerivative[degree] = (sinPhi * northDerivative[degree - 1]) - (recurrenceFactor * northDerivative[degree - 2]);
                    }

                    double gauss = MainG[index] + (yearsFromEpoch * RateG[index]);
                    double hGauss = MainH[index] + (yearsFromEpoch * RateH[index]);
                    // Uses the same time-adjusted order-1 coefficients and radius powers as the
                    // main sum, so both branches agree on date and altitude.
                    result += relativeRadiusPower[degree] * ((gauss * sinLongitude) - (hGauss * cosLongitude)) * northDerivative[degree] * componentScale;
                }

                return result;
            }
        }
    }
}
