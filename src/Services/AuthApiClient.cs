/*
 * Sends license activation, license verification and update-check requests as JSON to endpoints
 * under the configured API base, and turns every outcome into an AuthResponse. Each public method
 * builds an anonymous body with snake_case names and a fixed product code, then joins the endpoint
 * onto ApiBase with BuildUrl and hands off to PostAsync. PostAsync does not throw for the failures
 * it catches. It maps an empty body, unparsable JSON, a timeout, a transport error and any other
 * exception to a response with Ok false and its own Code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DordeTix.Models;

namespace DordeTix.Services;

public class AuthApiClient
{
    /// <summary>
    /// One static client is shared by every instance so that connections are reused. When the
    /// 12-second timeout expires, it surfaces as a TaskCanceledException, which PostAsync reports
    /// as network_error.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Case-insensitive matching lets response fields bind to AuthResponse properties whatever
    /// their casing. The same options also serialize the request body and keep its snake_case names
    /// as written.
    /// </summary>
    private readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    public Task<AuthResponse> ActivateAsync(AuthConfig config, string licenseCode, string machineCode)
    {
        // Activation also sends the local computer name and Windows user name, which verification
        // does not.
        var body = new
        {
            license_code = licenseCode,
            machine_code = machineCode,
            product_code = "ZENVIRIX_DARK_CHECK",
            client_version = config.ClientVersion,
            computer_name = Environment.MachineName,
            windows_user = Environment.UserName
        };
        return PostAsync(BuildUrl(config.ApiBase, "activate.php"), body);
    }

    public Task<AuthResponse> VerifyAsync(AuthConfig config, string licenseCode, string machineCode)
    {
        var body = new
        {
            license_code = licenseCode,
            machine_code = machineCode,
            product_code = "ZENVIRIX_DARK_CHECK",
            client_version = config.ClientVersion
        };
        return PostAsync(BuildUrl(config.ApiBase, "verify.php"), body);
    }

    public Task<AuthResponse> CheckUpdateAsync(AuthConfig config)
    {
        var body = new
        {
            product_code = "ZENVIRIX_DARK_CHECK",
            client_version = config.ClientVersion
        };
        return PostAsync(BuildUrl(config.ApiBase, "check_update.php"), body);
    }

    /// <summary>
    /// The body is read whatever the HTTP status code is, so an error status that carries valid
    /// JSON still deserializes into a normal AuthResponse.
    /// </summary>
    private async Task<AuthResponse> PostAsync(string url, object body)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(url, body, _options);
            var json = await response.Content.ReadAsStringAsync();

            if (string.IsNullOrWhiteSpace(json))
            {
                return new AuthResponse
                {
                    Ok = false,
                    Code = "empty_response",
                    MessageZh = "授权服务器返回为空，请联系管理员处理。"
                };
            }

            try
            {
                // A body of literal "null" deserializes to null and falls back to bad_response,
                // the same result as malformed JSON below.
                return JsonSerializer.Deserialize<AuthResponse>(json, _options) ?? new AuthResponse
                {
                    Ok = false,
                    Code = "bad_response",
                    MessageZh = "授权服务器返回异常，请联系管理员处理。"
                };
            }
            catch
            {
                return new AuthResponse
                {
                    Ok = false,
                    Code = "bad_response",
                    MessageZh = "授权服务器返回异常，请联系管理员处理。"
                };
            }
        }
        catch (TaskCanceledException)
        {
            // A timeout is reported the same way as an unreachable server, with one network_error
            // code and one message.
            return new AuthResponse
            {
                Ok = false,
                Code = "network_error",
                MessageZh = "无法连接授权服务器，请检查网络或联系管理员。"
            };
        }
        catch (HttpRequestException)
        {
            return new AuthResponse
            {
                Ok = false,
                Code = "network_error",
                MessageZh = "无法连接授权服务器，请检查网络或联系管理员。"
            };
        }
        catch (Exception)
        {
            // Any exception not matched above maps to client_error, whose message asks the user to
            // activate again.
            return new AuthResponse
            {
                Ok = false,
                Code = "client_error",
                MessageZh = "授权状态异常，请重新激活后使用。"
            };
        }
    }

    private static string BuildUrl(string apiBase, string endpoint)
    {
        return apiBase.TrimEnd('/') + "/" + endpoint.TrimStart('/');
    }
}
