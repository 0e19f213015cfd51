using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RemoteDesk.Client.Services;

/// <summary>A contact group as the account keeps it; ParentId "" = top level.</summary>
public sealed class SyncGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ParentId { get; set; } = "";
}

/// <summary>A contact as the account keeps it: device id, name, and the groups it is in.</summary>
public sealed class SyncContact
{
    private List<string> _groupIds = new();
    public string DeviceId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Name of the first group, for servers that only know group names.</summary>
    public string GroupName { get; set; } = "";
    /// <summary>Never null, also when the JSON says null.</summary>
    public List<string> GroupIds { get => _groupIds; set => _groupIds = value ?? new(); }
}

/// <summary>One finished session, recorded in the account's activity.</summary>
public sealed class SyncActivity
{
    public string PeerId { get; set; } = "";
    public string PeerName { get; set; } = "";
    /// <summary>"Outgoing" or "Incoming".</summary>
    public string Direction { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    /// <summary>UTC.</summary>
    public DateTime StartedAt { get; set; }
    public int DurationSeconds { get; set; }
}

/// <summary>
/// Keeps the account's groups and contacts and its session activity on the server (Bearer
/// token). Never throws: a failed read gives null, a failed write false.
/// </summary>
public sealed class SyncClient
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;
    private readonly string _token;

    public SyncClient(string serverUrl, string accessToken)
    {
        _baseUrl = serverUrl.TrimEnd('/');
        _token = accessToken;
    }

    public Task<List<SyncGroup>?> GetGroupsAsync() => GetAsync<SyncGroup>("/api/sync/groups");

    public Task<List<SyncContact>?> GetContactsAsync() => GetAsync<SyncContact>("/api/sync/contacts");

    public Task<bool> PushGroupsAsync(List<SyncGroup> groups) => PostAsync("/api/sync/groups", groups);

    public Task<bool> PushContactsAsync(List<SyncContact> contacts) => PostAsync("/api/sync/contacts", contacts);

    public Task<bool> PushActivityAsync(SyncActivity activity) => PostAsync("/api/sync/activity", activity);

    private async Task<List<T>?> GetAsync<T>(string path)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Log("SYNC", resp.StatusCode == HttpStatusCode.Unauthorized
                    ? $"{path}: نشستِ حساب منقضی شده (401)."
                    : $"{path}: پاسخِ سرور {(int)resp.StatusCode}.");
                return null;
            }
            return JsonSerializer.Deserialize<List<T>>(await resp.Content.ReadAsStringAsync(), JsonOpts) ?? new();
        }
        catch (Exception ex)
        {
            AppLog.Log("SYNC", $"{path}: {ex.Message}");
            return null;
        }
    }

    private async Task<bool> PostAsync<T>(string path, T payload)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path) { Content = JsonContent.Create(payload) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) AppLog.Log("SYNC", $"{path}: پاسخِ سرور {(int)resp.StatusCode}.");
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLog.Log("SYNC", $"{path}: {ex.Message}");
            return false;
        }
    }
}
