/*
 * Runs ServerApiClient against a server process started from Server.dll on a free loopback port.
 * All tests in the class share it through the xunit class fixture. The fixture seeds a CYYZ
 * default schedule in the server's data folder before starting it, then waits for the listening
 * line so requests start only once the server is up. The tests cover sign-up and sign-in with an
 * unconfirmed email, password reset with the code the server prints, licence refusal during a
 * download, and the default schedule download.
 */
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

/// <summary>The server stand-in, started on a free loopback port with a data folder of its own.</summary>
public sealed class ServerFixture : IDisposable
{
    public string Url { get; }
    /// <summary>
    /// A fresh temp folder per fixture, passed to the server with --data.
    /// </summary>
    public string DataDir { get; } = TestEnvironment.NewTempDir();
    public StubProcess Server { get; }

    public ServerFixture()
    {
        var schedules = Path.Combine(DataDir, "api", "default-schedules", "CYYZ");
        Directory.CreateDirectory(schedules);
        File.WriteAllText(Path.Combine(schedules, "schedule.csv"), "header\nACA,ACA,101,A320,KJFK,CYYZ,12:05,,,,C-FAAA\n");
        File.WriteAllText(Path.Combine(schedules, "airlines.csv"), "Airline,Callsign,Name,Country code\nACA,AIR CANADA,Air Canada,CAN\n");
        File.WriteAllText(Path.Combine(schedules, "airports.csv"), "\"ICAO\"\n\"CYYZ\"\n\"KJFK\"\n");
        // FreePort picks the port just before the server is told to bind it.
        Url = $"http://127.0.0.1:{StubProcess.FreePort()}";
        Server = new StubProcess("Server.dll", "--urls", Url, "--data", DataDir);
        Server.WaitForLine(l => l.Contains("Now listening on"));
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// The fixture is built once for the class, so accounts made by one test persist for the others,
/// and each test registers its own user name.
/// </summary>
public class ServerStandInTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Sign_up_then_sign_in_asks_for_the_email_confirmation()
    {
        using var client = new ServerApiClient(server.Url, "");
        var account = await client.RegisterAsync("amy", "Secret#123", null, "amy@example.org");
        Assert.NotNull(account);
        Assert.True(string.IsNullOrEmpty(account!.LicenseKey));
        // Registering the same name again fails with a message containing taken.
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => client.RegisterAsync("amy", "x"));
        Assert.Contains("taken", taken.Message);

        var unconfirmed = await Assert.ThrowsAsync<EmailNotConfirmedException>(() => client.LoginAsync("amy", "Secret#123"));
        Assert.Equal("amy@example.org", unconfirmed.Email);
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("amy", "nope"));
        Assert.Equal("Invalid username or password.", wrong.Message);
        Assert.True(await client.ResendConfirmationAsync("amy"));
        Assert.False(await client.ResendConfirmationAsync("nobody"));
    }

    [Fact]
    public async Task Forgot_password_takes_the_printed_code_and_no_other()
    {
        using var client = new ServerApiClient(server.Url, "");
        await client.RegisterAsync("ben", "Old#Pass1", null, "ben@example.org");
        await client.RequestPasswordResetAsync("ben");
        // The reset code is read from the server's printed output; the text after the colon and
        // space is the code.
        var code = server.Server.WaitForLine(l => l.StartsWith("Password reset code for ben: ")).Split(": ")[1];

        // A wrong code gives a non-null result and the printed code gives null. Afterwards the new
        // password gets as far as the email check, while the old one is rejected.
        Assert.NotNull(await client.ResetPasswordAsync("ben", "WRONG123", "New#Pass1"));
        Assert.Null(await client.ResetPasswordAsync("ben", code, "New#Pass1"));
        await Assert.ThrowsAsync<EmailNotConfirmedException>(() => client.LoginAsync("ben", "New#Pass1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("ben", "Old#Pass1"));
    }

    [Fact]
    public async Task Licence_is_refused_and_a_server_download_writes_no_package()
    {
        using var client = new ServerApiClient(server.Url, "");
        Assert.False((await client.ValidateAsync("ANY-KEY"))!.Valid);

        var outDir = DownloadPackageTests.PackageDir(TestEnvironment.NewTempDir(), "CYYZ", "CYYZ_2026-06-01");
        var from = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        var options = new Fr24DownloadOptions("CYYZ", "combined", from, from.AddHours(2), outDir,
            TestEnvironment.NewTempDir(), "", 1000, "UTC", server.Url, "ANY-KEY");
        // With the key refused, the download throws before any file lands in the package folder.
        var error = await Assert.ThrowsAsync<Exception>(() => new Ts3WingmanService().DownloadAsync(options));
        Assert.Contains("Invalid license key", error.Message);
        Assert.Empty(Directory.GetFiles(outDir));
    }

    [Fact]
    public async Task Default_schedule_is_fetched_into_the_preview_folder()
    {
        using var client = new ServerApiClient(server.Url, "");
        var preview = TestEnvironment.NewTempDir();
        Assert.True(await client.EnsureDefaultScheduleAsync("CYYZ", preview, "NyergesDesign"));
        foreach (var file in new[] { "schedule.csv", "airlines.csv", "airports.csv" })
            Assert.Equal(File.ReadAllText(Path.Combine(server.DataDir, "api", "default-schedules", "CYYZ", file)),
                         File.ReadAllText(Path.Combine(preview, file)));
        // A code with no seeded schedule gives false.
        Assert.False(await client.EnsureDefaultScheduleAsync("EGLL", TestEnvironment.NewTempDir()));
    }
}
