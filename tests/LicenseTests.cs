/*
 * Exercises the licence service against a local HTTP server started for each test. The constructor
 * reserves a free loopback port, writes an auth config whose ApiBase points at that port, removes
 * any online licence cache and starts the server, and Dispose closes it. The tests cover the
 * unlicensed state and machine code, activation's rejection of blank, malformed and unbound codes,
 * the connection error once the server is closed, verification's rejection of a missing,
 * foreign-machine or expired cache, and the update check's answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DordeTix.Models;
using DordeTix.Services;

namespace DordeTix.Tests;

/// <summary>
/// Each test starts the program, points zenvirix_auth_config.json at its own stand-in licence
/// server on 127.0.0.1 and starts without a licence cache.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly HttpListener _server;
    private readonly LicenseService _service = new();

    public LicenseTests()
    {
        TestApp.Start();
        // Port 0 lets the operating system pick a free port; the probe is stopped right away so
        // the HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The config is written before the server starts and before any service call, so
        // everything that loads AuthConfigPath targets this port. HttpListener prefixes must end
        // in '/', hence the trailing slash on the prefix but not on ApiBase.
        File.WriteAllText(AppFolders.AuthConfigPath, JsonSerializer.Serialize(new AuthConfig { ApiBase = $"http://127.0.0.1:{port}/api" }));
        // With the cache removed, each test starts unlicensed; File.Delete does nothing when the
        // file is absent.
        File.Delete(AppFolders.OnlineLicenseCachePath);
        _server = AuthServer.Program.Start($"http://127.0.0.1:{port}/api/");
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each server lives for exactly one test.
    /// </summary>
    public void Dispose() => _server.Close();

    [Fact]
    public void WithoutACacheTheLicenceIsUnauthorisedOnThisMachine()
    {
        var info = _service.GetLicenseInfo();

        Assert.Equal(("未授权", false), (info.Status, info.IsValid));
        Assert.StartsWith("BK-DARK-", info.MachineCode);
        // A second call must return the same machine code, so the code is stable between calls.
        Assert.Equal(info.MachineCode, _service.GetLicenseInfo().MachineCode);
    }

    [Fact]
    public async Task ActivationChecksTheCodeAndTakesTheServersAnswer()
    {
        // The checks run in this order: a blank code, then a code without the BKLIC prefix, then a
        // well-formed code that the server reports as not bound to this device.
        Assert.Equal((false, "请输入授权码。"), await _service.ActivateOnlineAsync(" "));
        Assert.Equal((false, "请输入统一授权中台生成的 BKLIC 授权码。"), await _service.ActivateOnlineAsync("ABC-123"));
        Assert.Equal((false, "该授权码未授权给当前设备。"), await _service.ActivateOnlineAsync("BKLIC-TEST-0001"));
        // A refused activation must not leave a cache file behind.
        Assert.False(File.Exists(AppFolders.OnlineLicenseCachePath));

        // With the listener closed, the same code now gets the connection-error message instead of
        // the server's answer.
        _server.Close();
        Assert.Equal((false, "无法连接授权服务器，请检查网络或联系管理员。"), await _service.ActivateOnlineAsync("BKLIC-TEST-0001"));
    }

    [Fact]
    public async Task VerificationRefusesAMissingForeignOrExpiredCacheBeforeAskingTheServer()
    {
        // Closing the server first means each rejection below must come from the local cache
        // checks.
        _server.Close();
        Assert.Equal((false, "未找到授权缓存，请先联网激活。"), await _service.VerifyOnlineAsync(allowOfflineGrace: false));

        // The machine code differs from GetMachineCode's, so the binding check fails even though
        // the expiry is 30 days ahead.
        WriteCache(new OnlineLicenseCache { LicenseCode = "BKLIC-TEST-0001", MachineCode = "BK-DARK-0000000000000000", ExpireDate = DateTime.Today.AddDays(30) });
        Assert.Equal((false, "当前设备与授权绑定设备不一致。"), await _service.VerifyOnlineAsync(allowOfflineGrace: false));

        // The right machine with yesterday's date isolates the expiry check.
        WriteCache(new OnlineLicenseCache { LicenseCode = "BKLIC-TEST-0001", MachineCode = _service.GetMachineCode(), ExpireDate = DateTime.Today.AddDays(-1) });
        Assert.Equal((false, "授权已过期，请联系管理员续期。"), await _service.VerifyOnlineAsync(allowOfflineGrace: false));
        // GetLicenseInfo must also treat the expired cache as invalid.
        Assert.False(_service.GetLicenseInfo().IsValid);
    }

    [Fact]
    public async Task UpdateCheckBringsBackTheServersAnswer()
    {
        // Loads the config the constructor wrote, so the request goes to the local server.
        var answer = await new AuthApiClient().CheckUpdateAsync(new AuthConfigService().Load());

        Assert.Equal((false, "no_update", "当前没有可用的更新。"), (answer.Ok, answer.Code, answer.DisplayMessage));
    }

    private static void WriteCache(OnlineLicenseCache cache)
    {
        // Creates AuthDataDir first because the cache may belong in a folder that does not exist
        // yet.
        Directory.CreateDirectory(AppFolders.AuthDataDir);
        File.WriteAllText(AppFolders.OnlineLicenseCachePath, JsonSerializer.Serialize(cache));
    }
}
