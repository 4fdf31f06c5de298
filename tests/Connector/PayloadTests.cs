/*
 * Tests of the connector's payload job against the in-process connector: POST
 * /lanronor/setpayload in its four input modes (passengers and cargo, a total payload, a zero fuel
 * weight, and a zero fuel weight with passengers and cargo, matched against the weights the
 * simulator reports) on the generic payload-station route, its refusals, and the timed boarding a fuel order
 * starts when it asks for passengers and cargo. The airliner and the simulator readback are
 * FuelSim's (FuelTests.cs): five stations (pilot, two cabin, two hold) read back in kilograms as a
 * second simulator client.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection(ConnectorCollection.Name)]
    public class PayloadTests : IDisposable
    {
        private readonly ConnectorFixture _c;

        public PayloadTests(ConnectorFixture fixture)
        {
            _c = fixture;
        }

        /// <summary>Leaves no boarding running into the next test.</summary>
        public void Dispose() => FuelSim.EndOrders(_c);

        private static double[] Stations() => Enumerable.Range(1, 5).Select(FuelSim.StationKg).ToArray();

        [Fact]
        public async Task Passenger_and_cargo_order_loads_the_cabin_and_hold_stations_and_spares_the_crew()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            double pilot = FuelSim.StationKg(1);

            var reply = await _c.PostJsonAsync("/lanronor/setpayload",
                new { passengerCount = 100, passengerWeightPerPersonKg = 80, cargoWeightKg = 2000 });

            Assert.Equal("passengerCargoSplit", (string)reply["inputMode"]);
            Assert.Equal(10000, (double)reply["appliedPayloadKg"], 1);
            var stations = Stations();
            Assert.Equal(pilot, stations[0], 1);
            Assert.Equal(4000, stations[1], 1);
            Assert.Equal(4000, stations[2], 1);
            Assert.Equal(1000, stations[3], 1);
            Assert.Equal(1000, stations[4], 1);
        }

        [Theory]
        [InlineData("payloadWeightKg", 0.0, "totalPayload")]
        [InlineData("zfwKg", FuelSim.EmptyWeightLb * FuelSim.KgPerPound, "zfw")]
        public async Task Single_figure_order_spreads_the_payload_above_the_empty_weight_over_every_station(string key, double offsetKg, string mode)
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var reply = await _c.PostJsonAsync("/lanronor/setpayload", new JObject { [key] = offsetKg + 5000 });

            Assert.Equal(mode, (string)reply["inputMode"]);
            Assert.Equal(5000, (double)reply["appliedPayloadKg"], 1);
            Assert.All(Stations(), kg => Assert.Equal(1000, kg, 1));
        }

        [Fact]
        public async Task Zfw_with_passengers_and_cargo_scales_their_split_until_the_simulator_reports_that_zfw()
        {
            FuelSim.Load(_c, FuelSim.Parked());
            double pilot = FuelSim.StationKg(1);
            double zfwKg = FuelSim.EmptyWeightLb * FuelSim.KgPerPound + pilot + 8000;

            var reply = await _c.PostJsonAsync("/lanronor/setpayload",
                new { zfwKg, passengerCount = 100, passengerWeightPerPersonKg = 80, cargoWeightKg = 2000 });

            Assert.Equal("payloadPlan", (string)reply["inputMode"]);
            Assert.InRange((double)reply["appliedZfwKg"], zfwKg - 1, zfwKg + 1);
            double simulatorZfwKg = SimulatorProbe.Read("TOTAL WEIGHT", "kilograms") - SimulatorProbe.Read("FUEL TOTAL QUANTITY WEIGHT", "kilograms");
            Assert.InRange(simulatorZfwKg, zfwKg - 1, zfwKg + 1);
            // The ordered 8000 kg of passengers and 2000 kg of cargo shrink to the 8000 kg the ZFW
            // leaves, in the same shares, and the crew keeps its weight.
            var stations = Stations();
            Assert.Equal(pilot, stations[0], 1);
            Assert.Equal(3200, stations[1], 0);
            Assert.Equal(3200, stations[2], 0);
            Assert.Equal(800, stations[3], 0);
            Assert.Equal(800, stations[4], 0);
        }

        [Theory]
        [InlineData("{}", "invalid_payload_mode")]
        [InlineData("{\"payloadWeightKg\":1000,\"zfwKg\":50000}", "invalid_payload_mode")]
        [InlineData("{\"passengerCount\":10,\"passengerWeightKg\":800}", "ambiguous_passenger_value")]
        [InlineData("{\"passengerCount\":10,\"passengerWeightPerPersonKg\":0}", "invalid_passenger_weight")]
        [InlineData("{\"zfwKg\":1000}", "zfw_below_empty_weight")]
        [InlineData("not json", "invalid_json")]
        public async Task Payload_order_in_no_accepted_form_is_refused_and_loads_nothing(string body, string error)
        {
            FuelSim.Load(_c, FuelSim.Parked());

            var (status, text) = await _c.PostAsync("/lanronor/setpayload", body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.All(Stations().Skip(1), kg => Assert.Equal(0, kg, 1));
        }

        [Fact]
        public async Task Fuel_order_with_passengers_and_cargo_boards_them_over_time_until_cancelled()
        {
            FuelSim.Load(_c, FuelSim.Parked());

            await _c.PostJsonAsync("/lanronor/fuel/set", new
            {
                totalKg = 3000, method = "progressive", durationSeconds = 60,
                loadPassengersCargo = true, passengerCount = 100, cargoKg = 2000, passengerWeightPerPersonKg = 80,
                plannedZfwKg = (FuelSim.EmptyWeightLb + 170) * FuelSim.KgPerPound + 10000,
            });

            JObject status = null;
            ConnectorFixture.WaitUntil(() => (int)(status = _c.GetJsonAsync("/lanronor/simdata/fuelingstatus").Result)["PayloadPassengersLoaded"] >= 3,
                TimeSpan.FromSeconds(20), "the first passengers to board");
            Assert.True((bool)status["PayloadProgressActive"]);
            Assert.Equal(100, (int)status["PayloadPassengersTarget"]);
            Assert.Equal(2000, (double)status["PayloadCargoTargetKg"], 1);
            Assert.True((int)status["PayloadPassengersLoaded"] < 50, "boarding was not paced");
            ConnectorFixture.WaitUntil(() => FuelSim.StationKg(2) > 0 && FuelSim.StationKg(4) > 0,
                TimeSpan.FromSeconds(10), "the boarded load to reach the stations");
            Assert.True(FuelSim.StationKg(2) < 2000, "the whole cabin load arrived at once");

            await _c.GetJsonAsync("/lanronor/simdata/cancelfueling");

            status = await _c.GetJsonAsync("/lanronor/simdata/fuelingstatus");
            Assert.False((bool)status["PayloadProgressActive"]);
            double boarded = FuelSim.StationKg(2);
            await Task.Delay(2500);
            Assert.Equal(boarded, FuelSim.StationKg(2), 1);
        }
    }
}
