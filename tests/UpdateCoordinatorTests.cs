/*
 * The update coordinator (003) as the launcher starts it, under Mono: started with a wrong argument
 * list it takes its failure path. Its error dialog is a real window on a private Xvfb display; the
 * test finds it and presses Enter on it, so the run never waits on a person.
 */
using Xunit;

namespace BackEnd.Tests
{
    public class UpdateCoordinatorTests
    {
        [Fact]
        public async Task A_wrong_argument_count_is_logged_shown_in_a_dialog_and_exits_with_1()
        {
            var temp = Path.Combine(Path.GetTempPath(), "update-coordinator-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // -displayfd makes Xvfb pick a free display and print its number once it is ready.
            using var xvfb = ChildProcess.Start("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1024x768x24");
            try
            {
                var number = xvfb.StandardOutput.ReadLineAsync();
                Assert.True(await Task.WhenAny(number, Task.Delay(TimeSpan.FromSeconds(30))) == number && await number != null, "Xvfb did not start");
                var display = ("DISPLAY", ":" + (await number).Trim());

                using var coordinator = ChildProcess.Start("mono",
                    $"\"{Path.Combine(ChildProcess.BinDir, "LanroNor.UpdateCoordinator.exe")}\" 1234 5678",
                    display, ("TMPDIR", temp));
                try
                {
                    using var search = ChildProcess.Start("xdotool", "search --sync --name \"^lanroNor Update$\"", display);
                    var window = search.StandardOutput.ReadLineAsync();
                    ChildProcess.WaitOrKill(search, TimeSpan.FromSeconds(60), "the search for the error dialog");
                    Assert.False(coordinator.HasExited, "the coordinator ended before its dialog was closed");

                    using var press = ChildProcess.Start("xdotool", $"key --window {(await window).Trim()} Return", display);
                    ChildProcess.WaitOrKill(press, TimeSpan.FromSeconds(30), "xdotool");
                    ChildProcess.WaitOrKill(coordinator, TimeSpan.FromSeconds(30), "the coordinator after its dialog was closed");
                    Assert.Equal(1, coordinator.ExitCode);
                }
                finally
                {
                    ChildProcess.Kill(coordinator);
                }

                var log = File.ReadAllText(Path.Combine(temp, "lanroNor", "updates", "lanroNor_UpdateCoordinator.log"));
                Assert.Contains("Update/relaunch failed: System.ArgumentException: This helper must be started by the lanroNor launcher.", log);
            }
            finally
            {
                ChildProcess.Kill(xvfb);
                Directory.Delete(temp, true);
            }
        }
    }
}
