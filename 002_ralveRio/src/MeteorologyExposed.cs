/*
 * Keeps the exposed sky condition from going blank. The telemetry loop calls it on each pass that
 * has a loaded METAR, after the sunset and sunrise checks: when the weather algorithm found no
 * cloud text, the sky condition is taken from the METAR the loop built (its cloud groups or, when
 * it has none, NSC).
 */
namespace ralveRio
{
    internal partial class Program
    {
        internal static class MeteorologyExposed
        {
            /// <summary>Gives GlobalSkyCondition the built METAR's cloud condition when it is empty.</summary>
            internal static void defaultCloudFormation()
            {
                if (!string.IsNullOrWhiteSpace(WeatherService.GlobalSkyCondition))
                {
                    return;
                }

                string fromMetar = MetarInformation.SkyCondition(MetarInformation.CloudText(MetarInformation.CurrentWeather));
                WeatherService.GlobalSkyCondition = fromMetar.Length > 0 ? fromMetar : "NSC ";
            }
        }
    }
}
