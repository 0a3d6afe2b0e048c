// Stand-in, not the product's server: every /api route the SupportApiClient calls, answered from
// ApiState and what the request carried.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Melromex.StandIn;

public static class ApiRoutes
{
    /// <summary>A string member of a JSON object; null when it is missing or not a string.</summary>
    internal static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static void Map(WebApplication app, ApiState s)
    {
        Staff? Caller(HttpContext c)
        {
            var auth = c.Request.Headers.Authorization.ToString();
            lock (s.Gate)
                return auth.StartsWith("Bearer ") && s.Tokens.TryGetValue(auth[7..], out var who) ? who : null;
        }
        IResult Authed(HttpContext c, Func<Staff, IResult> then) =>
            Caller(c) is { } who ? Locked(() => then(who)) : Results.Json(new { error = "not signed in" }, statusCode: 401);
        IResult Locked(Func<IResult> f) { lock (s.Gate) return f(); }
        static IResult Error(int status, string error, object? more = null) =>
            Results.Json(more ?? new { error }, statusCode: status);
        static bool Flag(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        string AvatarUrl(Staff who) => $"/api/auth/me/avatar?v={who.AvatarVersion}";

        // ── account ──
        app.MapPost("/api/auth/login", (JsonElement body) => Locked(() =>
        {
            var who = s.Staff.FirstOrDefault(x =>
                string.Equals(x.Email, Str(body, "email"), StringComparison.OrdinalIgnoreCase) && x.Password == Str(body, "password"));
            if (who is null) return Error(401, "wrong email or password");
            // Only operators sign in to the console unless the caller asks past the role check.
            if (who.Role != "operator" && !Flag(body, "allowAnyRole")) return Error(403, "not an operator account");
            var token = ApiState.NewSecret();
            s.Tokens[token] = who;
            return Results.Json(new { token, staff = new { name = who.Name ?? who.Email, role = who.Role,
                avatarUrl = who.Avatar is null ? null : AvatarUrl(who) } });
        }));
        app.MapGet("/api/auth/me", (HttpContext c) => Authed(c, who => Results.Json(new
        {
            name = who.Name ?? who.Email, email = who.Email, role = who.Role,
            avatarUrl = who.Avatar is null ? null : AvatarUrl(who),
        })));
        app.MapPost("/api/auth/logout", (HttpContext c) => Authed(c, _ =>
        {
            s.Tokens.Remove(c.Request.Headers.Authorization.ToString()[7..]);
            return Results.Json(new { });
        }));
        app.MapPost("/api/auth/change-password", (HttpContext c, JsonElement body) => Authed(c, who =>
        {
            if (Str(body, "currentPassword") != who.Password) return Error(400, "Current password is incorrect");
            if (Str(body, "newPassword") is not { Length: >= 8 } next) return Error(400, "New password is too short");
            who.Password = next;
            return Results.Json(new { });
        }));

        // ── avatar ──
        app.MapGet("/api/auth/me/avatar", (HttpContext c) => Authed(c, who =>
            who.Avatar is { } img ? Results.Bytes(img, "image/jpeg") : Results.NoContent()));
        app.MapPost("/api/auth/me/avatar", (HttpContext c, JsonElement body) => Authed(c, who =>
        {
            byte[] img;
            try { img = Convert.FromBase64String(Str(body, "image") ?? ""); }
            catch (FormatException) { return Error(400, "image is not base64"); }
            if (!IsPicture(img)) return Error(415, "not a JPEG, PNG or WebP picture");
            who.Avatar = img;
            who.AvatarVersion++;
            return Results.Json(new { avatarUrl = AvatarUrl(who) });
        }));
        app.MapDelete("/api/auth/me/avatar", (HttpContext c) => Authed(c, who =>
        {
            who.Avatar = null;
            who.AvatarVersion++;
            return Results.Json(new { });
        }));

        // ── saved hosts ──
        app.MapGet("/api/auth/me/hosts", (HttpContext c) => Authed(c, who => Results.Json(
            who.Hosts.Select(h => new { hostId = h.Key, name = h.Value.Name, secret = h.Value.Secret }).ToList())));
        app.MapPatch("/api/auth/me/hosts/{id}", (HttpContext c, string id, JsonElement body) => Authed(c, who =>
        {
            who.Hosts[id] = (Str(body, "name") ?? "", Str(body, "secret"));
            return Results.Json(new { hostId = id });
        }));
        app.MapDelete("/api/auth/me/hosts/{id}", (HttpContext c, string id) => Authed(c, who =>
            who.Hosts.Remove(id) ? Results.Json(new { }) : Error(404, "no such host")));

        // ── devices ──
        app.MapGet("/api/devices", (HttpContext c) => Authed(c, _ => Results.Json(s.Devices.Select(d =>
        {
            var client = s.Clients.FirstOrDefault(x => x.Id == d.ClientId);
            return new
            {
                id = d.Id, name = d.Name, online = d.Online, os = d.Os, last_seen_at = d.LastSeenAt,
                client = client is null ? null : new { name = client.Name, subscription_status = client.SubscriptionStatus },
                personal = d.Owner is not null,
                owner = d.Owner is null ? null : new { name = d.Owner },
            };
        }).ToList())));
        app.MapPost("/api/sessions/request", (HttpContext c, JsonElement body) => Authed(c, _ =>
        {
            var id = body.TryGetProperty("deviceId", out var v) && v.TryGetInt64(out var n) ? n : -1;
            var device = s.Devices.FirstOrDefault(d => d.Id == id);
            if (device is null) return Error(404, "no such device");
            if (!device.Online || device.HostId is null) return Error(409, "device is offline");
            var token = ApiState.NewSecret();
            var sessionId = s.NextSessionId();
            s.Grants[token] = (sessionId, device.HostId);
            var scheme = c.Request.IsHttps ? "wss" : "ws";
            return Results.Json(new { sessionId, sessionToken = token, deviceId = device.Id,
                relayUrl = $"{scheme}://{c.Request.Host}/relay" });
        }));
        app.MapPost("/api/devices/enroll", (JsonElement body) => Locked(() =>
        {
            var grant = s.EnrollTokens.FirstOrDefault(t => t.Token == Str(body, "enrollToken"));
            if (grant is null) return Error(403, "enrol token is not valid");
            var device = new Device
            {
                Id = s.Devices.Select(d => d.Id).DefaultIfEmpty(0).Max() + 1, Name = Str(body, "name") ?? "",
                ClientId = grant.ClientId, Os = Str(body, "os"), Secret = ApiState.NewSecret(),
            };
            s.Devices.Add(device);
            return Results.Json(new { deviceId = device.Id, deviceSecret = device.Secret, clientId = device.ClientId });
        }));

        // ── session requests ──
        object Entry(SessionRequest r)
        {
            var device = s.Devices.FirstOrDefault(d => d.Id == r.DeviceId);
            var client = s.Clients.FirstOrDefault(x => x.Id == (r.ClientId ?? device?.ClientId));
            return new Dictionary<string, object?>
            {
                ["id"] = r.Id, ["kind"] = r.Kind, ["status"] = r.Status, ["note"] = r.Note, ["machine"] = r.Machine,
                ["device_id"] = r.DeviceId, ["host_id"] = r.HostId ?? device?.HostId,
                ["device"] = device is null ? null : new { name = device.Name, online = device.Online },
                ["client"] = client is null ? null : new { name = client.Name },
                ["claimed_by"] = r.ClaimedBy is null ? null : new { name = r.ClaimedBy.Name ?? r.ClaimedBy.Email },
                ["age_minutes"] = (int)(DateTimeOffset.UtcNow - r.Created).TotalMinutes,
            };
        }
        app.MapGet("/api/session-requests", (HttpContext c, string? status) => Authed(c, _ => Results.Json(
            s.Requests.Where(r => status is null or "all" || (status == "active" ? r.Status != "closed" : r.Status == status))
                .OrderBy(r => r.AgeMinutes).Select(Entry).ToList())));
        app.MapPost("/api/session-requests/{id:long}/claim", (HttpContext c, long id, JsonElement body) => Authed(c, who =>
        {
            var r = s.Requests.FirstOrDefault(x => x.Id == id);
            if (r is null) return Error(404, "no such request");
            if (r.Status == "closed") return Error(409, "request is closed");
            if (r.ClaimedBy is { } holder && holder != who && !Flag(body, "force"))
                return Error(409, "", new { error = "already claimed", claimed_by = new { name = holder.Name ?? holder.Email } });
            r.Status = "claimed";
            r.ClaimedBy = who;
            var entry = (Dictionary<string, object?>)Entry(r);
            if (entry["host_id"] is string hostId)
            {
                var token = ApiState.NewSecret();
                s.JoinTokens[token] = hostId;
                entry["join_token"] = token;
            }
            return Results.Json(entry);
        }));
        app.MapPost("/api/session-requests/{id:long}/close", (HttpContext c, long id, JsonElement body) => Authed(c, who =>
        {
            var r = s.Requests.FirstOrDefault(x => x.Id == id);
            if (r is null) return Error(404, "no such request");
            if (r.ClaimedBy is { } holder && holder != who) return Error(403, "this request is another operator's");
            r.Status = "closed";
            r.Note = Str(body, "note") ?? r.Note;
            return Results.Json(new { });
        }));
    }

    /// <summary>The container check the server makes: JPEG, PNG or WebP by their magic bytes.</summary>
    static bool IsPicture(byte[] b) =>
        b.Length > 12 && ((b[0] == 0xFF && b[1] == 0xD8) || (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                          || (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E'));
}
