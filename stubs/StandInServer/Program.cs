// Stand-in server: a plain local replacement for the outside sign-in, licence, update and DID
// stream-key servers, so the client can be run and tried without them. It listens on 127.0.0.1 on
// the port given on the command line. Accounts registered here can verify their email and sign
// in, but every subscription, redeem, licence and task-lease answer refuses: the stand-in grants
// no software access. Verification and reset codes are printed to the console in place of email.
// The DID provider (POST /did/push-url) knows the DIDs given as did=...; for each it computes a
// push URL on rtmp=host:port and a room id from the DID, and it refuses any other DID.
//
//   dotnet run --project stubs/StandInServer -- 5050 [latest=1.1.142] [minimum=1.0.0] [rtmp=127.0.0.1:1935] [did=123456789012345 ...]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5050;
var options = args.Skip(1).Select(arg => arg.Split('=', 2)).Where(pair => pair.Length == 2).ToLookup(pair => pair[0], pair => pair[1]);
var latestVersion = options["latest"].LastOrDefault() ?? "1.1.142";
var minimumVersion = options["minimum"].LastOrDefault() ?? "1.0.0";
var rtmpServer = options["rtmp"].LastOrDefault() ?? "127.0.0.1:1935";
var knownDids = options["did"].ToHashSet();
var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"stand-in server on http://127.0.0.1:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        var (status, body) = Handle(context.Request, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    });
}

(int, JsonNode) Handle(HttpListenerRequest request, string text)
{
    var body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
    string Field(string name) => body[name]?.GetValue<string>() ?? string.Empty;
    var path = request.Url!.AbsolutePath;
    var email = Field("email").Trim();
    User? caller = null;
    var bearer = request.Headers["Authorization"]?.Replace("Bearer ", string.Empty) ?? string.Empty;
    if (accessTokens.TryGetValue(bearer, out var callerEmail))
    {
        caller = users[callerEmail];
    }

    switch (path)
    {
        case "/api/license/keyset":
            return Ok(new { });
        case "/api/license/bootstrap" or "/api/license/verify" or "/api/license/bind-device" or "/api/license/heartbeat":
            return (403, new JsonObject { ["success"] = false, ["valid"] = false, ["status"] = "LicenseInvalid", ["message"] = "授权码无效" });
        case "/did/push-url":
            var did = Field("did");
            if (!knownDids.Contains(did))
                return Error(404, "UNKNOWN_DID", "unknown did");
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(did))).ToLowerInvariant();
            return Ok(new { push_url = $"rtmp://{rtmpServer}/live/stream-{digest[..16]}", room_id = (ulong.Parse(digest[..12], System.Globalization.NumberStyles.HexNumber) % 9_000_000_000_000UL + 7_000_000_000_000UL).ToString() });
        case "/version.json":
            return Ok(new { latest_version = latestVersion, minimum_version = minimumVersion, download_url = $"http://127.0.0.1:{port}/download" });
        case "/api/v2/auth/register":
            if (email.Length == 0 || Field("password").Length == 0)
                return Error(400, "VALIDATION_ERROR", "邮箱和密码不能为空");
            var user = new User(email, Hash(Field("password")), Code());
            if (!users.TryAdd(email, user))
                return Error(409, "CONFLICT", "该邮箱已注册");
            Console.WriteLine($"verification code for {email}: {user.VerificationCode}");
            return Message("注册成功，请查收验证码");
        case "/api/v2/auth/resend-verification":
            if (users.TryGetValue(email, out var pending) && !pending.Verified)
                Console.WriteLine($"verification code for {email}: {pending.VerificationCode}");
            return Message("验证码已发送");
        case "/api/v2/auth/verify-email":
            if (!users.TryGetValue(email, out var verifying) || verifying.VerificationCode != Field("code"))
                return Error(400, "INVALID_TOKEN", "验证码无效");
            verifying.Verified = true;
            return Message("邮箱已验证");
        case "/api/v2/auth/forgot-password":
            if (users.TryGetValue(email, out var forgetful))
            {
                forgetful.ResetCode = Code();
                Console.WriteLine($"reset code for {email}: {forgetful.ResetCode}");
            }

            return Message("重置邮件已发送");
        case "/api/v2/auth/reset-password":
            if (!users.TryGetValue(email, out var resetting) || resetting.ResetCode is null || resetting.ResetCode != Field("token"))
                return Error(400, "INVALID_TOKEN", "重置码无效");
            resetting.PasswordHash = Hash(Field("new_password"));
            resetting.ResetCode = null;
            return Message("密码已重置");
        case "/api/v2/auth/login":
            if (!users.TryGetValue(email, out var signing) || signing.PasswordHash != Hash(Field("password")))
                return Error(401, "INVALID_CREDENTIALS", "邮箱或密码错误");
            if (!signing.Verified)
                return Error(403, "EMAIL_NOT_VERIFIED", "邮箱未验证");
            signing.Device = body["device"]?.AsObject();
            var pair = Issue(signing.Email);
            pair["user"] = Profile(signing);
            return (200, pair);
        case "/api/v2/auth/refresh":
            if (!refreshTokens.TryRemove(Field("refresh_token"), out var owner))
                return Error(401, "INVALID_REFRESH_TOKEN", "登录已过期");
            return (200, Issue(owner));
        case "/api/v2/auth/logout":
            refreshTokens.TryRemove(Field("refresh_token"), out _);
            return Message("已退出");
    }

    if (caller is null)
        return Error(401, "AUTH_REQUIRED", "请先登录");

    return path switch
    {
        "/api/v2/auth/heartbeat" => Message("ok"),
        "/api/v2/me" => (200, Profile(caller)),
        "/api/v2/license/status" => (200, Subscription()),
        "/api/v2/device" when caller.Device is not null => Ok(new
        {
            device_id = caller.Device["device_id"]?.GetValue<string>(),
            installation_id = caller.Device["installation_id"]?.GetValue<string>(),
            device_name = caller.Device["device_name"]?.GetValue<string>(),
            status = "active",
            client_version = caller.Device["client_version"]?.GetValue<string>()
        }),
        "/api/v2/redeem" => Error(400, "INVALID_TOKEN", "充值码不存在或已失效"),
        "/api/v2/task-leases/acquire" or "/api/v2/task-leases/renew" => Error(403, "SUBSCRIPTION_INACTIVE", "账号未充值，任务授权被拒绝"),
        "/api/v2/task-leases/release" => Message("ok"),
        _ => Error(404, "NOT_FOUND", "not found")
    };
}

JsonObject Issue(string owner)
{
    var access = Token();
    var refresh = Token();
    accessTokens[access] = owner;
    refreshTokens[refresh] = owner;
    return new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O") };
}

JsonObject Profile(User user) => new() { ["email"] = user.Email, ["username"] = user.Email.Split('@')[0], ["status"] = "active", ["subscription"] = Subscription() };

JsonObject Subscription() => new() { ["status"] = "inactive", ["has_software_access"] = false, ["reason"] = "账号未充值，请兑换充值码后使用。" };

(int, JsonNode) Ok(object value) => (200, JsonSerializer.SerializeToNode(value)!);
(int, JsonNode) Message(string message) => (200, new JsonObject { ["message"] = message });
(int, JsonNode) Error(int status, string code, string message) => (status, new JsonObject { ["code"] = code, ["message"] = message, ["request_id"] = Guid.NewGuid().ToString("N")[..12] });
static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
static string Code() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

sealed class User(string email, string passwordHash, string verificationCode)
{
    public string Email { get; } = email;
    public string PasswordHash { get; set; } = passwordHash;
    public string VerificationCode { get; } = verificationCode;
    public string? ResetCode { get; set; }
    public bool Verified { get; set; }
    public JsonObject? Device { get; set; }
}
