/*
 * Manages this product's license: online activation, online verification, a JSON license cache on
 * disk and an offline grace fallback. ActivateOnlineAsync checks the code locally, calls the auth
 * API and saves a cache built by CreateCacheFromResponse. VerifyOnlineAsync loads that cache and
 * checks it with IsCacheBasicValid before calling the API. On success it rewrites the cache; on
 * transport-type failures IsOfflineGraceValid decides from LastVerifyAt. GetLicenseInfo reads only
 * the cache and current machine code, never the network.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using DordeTix.Models;
using System.Windows;

namespace DordeTix.Services;

public class LicenseService
{
    /// <summary>
    /// Shared by LoadCache and SaveCache; case-insensitive property matching lets the cache
    /// deserialize even if property casing differs.
    /// </summary>
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AuthConfigService _configService = new();
    private readonly AuthApiClient _api = new();
    private readonly MachineCodeService _machine = new();

    /// <summary>
    /// Calls Load on every access, so methods copy it into a local once rather than reading it
    /// repeatedly.
    /// </summary>
    public AuthConfig Config => _configService.Load();

    public string GetMachineCode() => _machine.GetMachineCode();

    /// <summary>
    /// Checks run in order product, machine, expiry, and the first failure sets the status. So an
    /// expired cache from another machine reports a machine mismatch, not expiry.
    /// </summary>
    public LicenseInfo GetLicenseInfo()
    {
        var config = Config;
        var machineCode = GetMachineCode();
        var cache = LoadCache();

        // LoadCache returns null for both a missing and an unreadable file, so a corrupt cache
        // also shows as not activated, with today as expiry.
        if (cache == null)
        {
            return new LicenseInfo
            {
                ClientId = "BK-DARK-LOCAL",
                MachineCode = machineCode,
                ProductCode = "ZENVIRIX_DARK_CHECK",
                ProductName = config.ProductName,
                Status = "未授权",
                ExpireDate = DateTime.Today,
                Version = config.ClientVersion,
                Message = "未激活"
            };
        }

        var status = "已授权";
        var message = "授权正常";

        // Same checks and order as IsCacheBasicValid; keep the two in step when changing either.
        if (!string.Equals(cache.ProductCode, "ZENVIRIX_DARK_CHECK", StringComparison.OrdinalIgnoreCase))
        {
            status = "产品不匹配";
            message = "当前授权码不适用于标客暗标查询系统。";
        }
        else if (!string.Equals(cache.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
        {
            status = "机器码不匹配";
            message = "当前设备与授权绑定设备不一致。";
        }
        else if (cache.ExpireDate.Date < DateTime.Today)
        {
            status = "已过期";
            message = "授权已过期，请联系管理员续期。";
        }

        return new LicenseInfo
        {
            ClientId = string.IsNullOrWhiteSpace(cache.CustomerName) ? "BK-DARK" : cache.CustomerName,
            MachineCode = machineCode,
            ProductCode = cache.ProductCode,
            ProductName = cache.ProductName,
            CustomerName = cache.CustomerName,
            VersionName = cache.VersionName,
            Status = status,
            ExpireDate = cache.ExpireDate,
            LastVerifyAt = cache.LastVerifyAt,
            OfflineGraceDays = cache.OfflineGraceDays,
            Version = config.ClientVersion,
            Message = message
        };
    }

    /// <summary>
    /// Input errors come back as a false tuple, not exceptions. Empty and wrong-prefix codes are
    /// rejected before any network call, and the cache is written only after the server accepts and
    /// the product code passes.
    /// </summary>
    public async Task<(bool ok, string message)> ActivateOnlineAsync(string licenseCode)
    {
        var code = (licenseCode ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(code))
            return (false, "请输入授权码。");

        if (!code.StartsWith("BKLIC", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "请输入统一授权中台生成的 BKLIC 授权码。");
        }

        var config = Config;
        var machineCode = GetMachineCode();

        AuthLog($"开始联网激活：Product=ZENVIRIX_DARK_CHECK; Machine={machineCode}");

        var response = await _api.ActivateAsync(config, code, machineCode);

        AuthLog($"激活返回：ok={response.Ok}; code={response.Code}; message={response.DisplayMessage}");

        if (!response.Ok)
        {
            return (false, response.DisplayMessage);
        }

        // A blank product code in the response is accepted; only a present, different code is
        // rejected.
        if (!string.IsNullOrWhiteSpace(response.ProductCode) &&
            !string.Equals(response.ProductCode, "ZENVIRIX_DARK_CHECK", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "当前授权码不适用于标客暗标查询系统，请使用暗标系统授权码。");
        }

        var cache = CreateCacheFromResponse(config, code, machineCode, response);
        SaveCache(cache);

        return (true, "授权激活成功。");
    }

    public async Task<(bool ok, string message)> VerifyOnlineAsync(bool allowOfflineGrace = true)
    {
        var cache = LoadCache();

        if (cache == null)
            return (false, "未找到授权缓存，请先联网激活。");

        var config = Config;
        var machineCode = GetMachineCode();

        // An invalid cache fails here without contacting the server.
        var cacheValid = IsCacheBasicValid(cache, machineCode, out var cacheMessage);
        if (!cacheValid)
        {
            AuthLog("本地授权缓存无效：" + cacheMessage);
            return (false, cacheMessage);
        }

        AuthLog($"开始联网校验：Product=ZENVIRIX_DARK_CHECK; Machine={machineCode}");

        var response = await _api.VerifyAsync(config, cache.LicenseCode, machineCode);

        AuthLog($"校验返回：ok={response.Ok}; code={response.Code}; message={response.DisplayMessage}");

        if (response.Ok)
        {
            // Passing the old cache lets a missing expiry or grace value in the response keep its
            // previous value; LastVerifyAt becomes now, restarting the grace window.
            var newCache = CreateCacheFromResponse(config, cache.LicenseCode, machineCode, response, cache);
            SaveCache(newCache);
            return (true, "授权正常。");
        }

        // Only these transport or client codes qualify for grace; any other failure code returns
        // the server message even inside the grace period.
        var networkProblem =
            response.Code is "network_error" or "empty_response" or "bad_response" or "client_error";

        if (networkProblem && allowOfflineGrace)
        {
            if (IsOfflineGraceValid(cache, machineCode, out var offlineMessage))
            {
                AuthLog("离线宽限通过：" + offlineMessage);
                return (true, offlineMessage);
            }
        }

        return (false, response.DisplayMessage);
    }

    /// <summary>
    /// Always verifies with grace allowed; callers get only the bool, and the message reaches the
    /// user only through the warning box.
    /// </summary>
    public async Task<bool> EnsureAuthorizedAsync(string actionName = "当前操作", bool showMessage = true)
    {
        var (ok, message) = await VerifyOnlineAsync(true);

        if (!ok && showMessage)
        {
            MessageBox.Show(
                message,
                "授权提示",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return ok;
    }

    public async Task<bool> CheckFeatureAuthorizedAsync(string featureName)
    {
        return await EnsureAuthorizedAsync(featureName, true);
    }

    /// <summary>
    /// Synchronous wrapper that blocks on ActivateOnlineAsync; an exception inside the task
    /// surfaces wrapped in an AggregateException from Wait.
    /// </summary>
    public bool Activate(string code, out string message)
    {
        var task = ActivateOnlineAsync(code);
        task.Wait();
        message = task.Result.message;
        return task.Result.ok;
    }

    /// <summary>
    /// A JSON literal null also deserializes to null here, same as no file.
    /// </summary>
    private OnlineLicenseCache? LoadCache()
    {
        try
        {
            var path = AppFolders.OnlineLicenseCachePath;

            if (!File.Exists(path))
                return null;

            return JsonSerializer.Deserialize<OnlineLicenseCache>(File.ReadAllText(path), _options);
        }
        catch
        {
            return null;
        }
    }

    private void SaveCache(OnlineLicenseCache cache)
    {
        // WriteAllText does not create folders, so the directory is created first; the whole file
        // is overwritten each time.
        Directory.CreateDirectory(AppFolders.AuthDataDir);
        File.WriteAllText(
            AppFolders.OnlineLicenseCachePath,
            JsonSerializer.Serialize(cache, _options),
            Encoding.UTF8);
    }

    private OnlineLicenseCache CreateCacheFromResponse(
        AuthConfig config,
        string licenseCode,
        string machineCode,
        AuthResponse response,
        OnlineLicenseCache? old = null)
    {
        // Expiry falls back from the response date to the old cache to today plus seven days. For
        // example, an activation with an unparseable date and no old cache expires a week from
        // today.
        var expire = ParseDate(response.ExpireDate) ?? old?.ExpireDate ?? DateTime.Today.AddDays(7);

        // A positive response value wins; otherwise an existing old cache's value is used even if
        // it is zero, and config applies only when there is no old cache.
        var grace = response.OfflineGraceDays > 0
            ? response.OfflineGraceDays
            : old?.OfflineGraceDays ?? config.OfflineGraceDays;

        return new OnlineLicenseCache
        {
            LicenseCode = licenseCode,
            ProductCode = "ZENVIRIX_DARK_CHECK",
            ProductName = string.IsNullOrWhiteSpace(response.ProductName) ? config.ProductName : response.ProductName,
            MachineCode = machineCode,
            CustomerName = response.CustomerName ?? string.Empty,
            VersionName = response.VersionName ?? string.Empty,
            ExpireDate = expire,
            LastVerifyAt = DateTime.Now,
            OfflineGraceDays = grace,
            Signature = response.Signature ?? string.Empty
        };
    }

    private bool IsCacheBasicValid(OnlineLicenseCache cache, string machineCode, out string message)
    {
        if (!string.Equals(cache.ProductCode, "ZENVIRIX_DARK_CHECK", StringComparison.OrdinalIgnoreCase))
        {
            message = "当前授权码不适用于标客暗标查询系统，请使用暗标系统授权码。";
            return false;
        }

        if (!string.Equals(cache.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
        {
            message = "当前设备与授权绑定设备不一致。";
            return false;
        }

        // Compared by date only, so the license stays valid through its whole expiry day.
        if (cache.ExpireDate.Date < DateTime.Today)
        {
            message = "授权已过期，请联系管理员续期。";
            return false;
        }

        message = "授权缓存有效。";
        return true;
    }

    private bool IsOfflineGraceValid(OnlineLicenseCache cache, string machineCode, out string message)
    {
        if (!IsCacheBasicValid(cache, machineCode, out message))
            return false;

        // A zero or negative cached value falls back to the current config value.
        var graceDays = cache.OfflineGraceDays <= 0
            ? Config.OfflineGraceDays
            : cache.OfflineGraceDays;

        // MinValue is the default DateTime, meaning the cache has no recorded verification time.
        if (cache.LastVerifyAt == DateTime.MinValue)
        {
            message = "没有在线校验记录，请联网后重新校验授权。";
            return false;
        }

        // Inclusive and in local time: with 3 grace days and a last verify Monday 10:00, grace
        // holds until Thursday 10:00 exactly.
        if (DateTime.Now - cache.LastVerifyAt <= TimeSpan.FromDays(graceDays))
        {
            message = $"授权服务器暂时不可用，当前处于离线宽限期内（{graceDays}天）。";
            return true;
        }

        message = "授权离线校验已超过宽限期，请联网后重新校验授权。";
        return false;
    }

    /// <summary>
    /// TryParse uses the current culture; blank or unparseable text returns null so
    /// CreateCacheFromResponse uses its fallbacks.
    /// </summary>
    private static DateTime? ParseDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return DateTime.TryParse(text, out var d) ? d : null;
    }

    /// <summary>
    /// Failures are swallowed so logging never breaks activation or verification; one file per
    /// local date.
    /// </summary>
    private void AuthLog(string message)
    {
        try
        {
            Directory.CreateDirectory(AppFolders.AuthLogsDir);
            var path = Path.Combine(AppFolders.AuthLogsDir, DateTime.Now.ToString("yyyyMMdd") + ".log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
        }
    }
}
