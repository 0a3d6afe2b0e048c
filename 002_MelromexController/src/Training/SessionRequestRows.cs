using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>
/// Pure list projection + actions for the Bantuan tab's request inbox. The server's
/// `session.request` packet IS <see cref="SessionRequestInfo"/> (aged, client name,
/// host id, optional device + machine); this class renders rows from it and turns a
/// claimed request into a ready-to-run <see cref="ConnectPlan"/>.
/// </summary>
public static class SessionRequestRows
{
    /// <summary>Project one snapshot row. <see cref="SessionRequestInfo.Status"/> drives
    /// whether the row offers "Ambil".</summary>
    public static SessionRequestRow ToRow(SessionRequestInfo q) => new(
        Id: q.Id,
        Title: Title(q),
        Meta: Meta(q),
        Training: q.Kind == "training",
        Claimed: q.Status == "claimed",
        Request: q);

    /// <summary>Newest-first open rows; a closed request is a ticket nobody's holding.</summary>
    public static List<SessionRequestRow> ToRows(IEnumerable<SessionRequestInfo> list) =>
        list.Where(q => q.Status != "closed")
            .OrderBy(q => q.AgeMinutes)
            .ThenByDescending(q => q.Id)
            .Select(ToRow)
            .ToList();

    /// <summary>Row headline: machine name → device name → "Host&nbsp;«id»" pending
    /// enrolment → "Permintaan #N". A freelancer-user request has none of the first three
    /// (the server never saw the PC); those are told apart by the row's Meta line.</summary>
    public static string Title(SessionRequestInfo q)
    {
        if (!string.IsNullOrWhiteSpace(q.Machine)) return q.Machine!;
        if (!string.IsNullOrWhiteSpace(q.DeviceName)) return q.DeviceName!;
        if (!string.IsNullOrWhiteSpace(q.HostId)) return $"Host {SpacedId(q.HostId)}";
        return $"Permintaan #{q.Id}";
    }

    /// <summary>Secondary line: who, target state, age, who's holding it, the message.</summary>
    public static string Meta(SessionRequestInfo q)
    {
        var parts = new List<string> { q.Kind == "training" ? "Pelatihan" : "Bantuan" };
        if (!string.IsNullOrWhiteSpace(q.ClientName)) parts.Add(q.ClientName!);
        // Online/offline is shown only for enrolled devices; an unenrolled request shows its host
        // id instead, and one with neither shows no target part.
        if (q.Enrolled) parts.Add(q.DeviceOnline ? "online" : "offline");
        else if (!string.IsNullOrWhiteSpace(q.HostId)) parts.Add($"Host ID {SpacedId(q.HostId)}");
        parts.Add(Age(q.AgeMinutes));
        if (q.Status == "claimed") parts.Add(string.IsNullOrWhiteSpace(q.ClaimedBy) ? "sudah diambil"
                                                                                     : $"diambil {q.ClaimedBy}");
        // The note is trimmed before clipping to 80 characters, so leading spaces don't use up the
        // limit.
        if (!string.IsNullOrWhiteSpace(q.Note)) parts.Add($"“{TrainingFeed.Clip(q.Note!.Trim(), 80)}”");
        return string.Join("  ·  ", parts);
    }

    /// <summary>Indonesian relative age for a request's `ageMinutes` (nonneg ints).</summary>
    public static string Age(int minutes) => minutes < 1 ? "baru saja"
        : minutes < 60 ? $"{minutes} mnt lalu"
        : minutes < 2880 ? $"{minutes / 60} jam lalu"
        : $"{minutes / 1440} hari lalu";

    /// <summary>How to open a request after `claim` succeeded.</summary>
    public static ConnectPlan Plan(SessionRequestClaim claim)
    {
        // A reply that says ok but carries no request is treated as a failure, so every non-fail
        // plan has a request behind it.
        if (!claim.Ok || claim.Request is not { } q)
            return new ConnectPlan(ConnectRoute.Impossible, null, null, null, "", ClaimError(claim));

        var title = Title(q);
        // An enrolled device id wins over any host id, so a request carrying both always routes by
        // device and never needs a join token.
        if (q.DeviceId is { } id)
            return new ConnectPlan(ConnectRoute.Device, id, null, null, title, null);

        // A freelancer without an enrolled device has no registered id for the agent to
        // enroll and relay — the one case that still needs a paste-in password.
        var digits = new string((q.HostId ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return new ConnectPlan(ConnectRoute.Impossible, null, null, null, title,
                "Permintaan ini tidak menyebut komputer mana pun.");
        // Without a join token the plan still carries the digits, so the error can point staff to
        // the Host ID tab with the client's password.
        if (string.IsNullOrEmpty(claim.JoinToken))
            return new ConnectPlan(ConnectRoute.Impossible, null, digits, null, title,
                "Server tidak memberi token sambung untuk host ini. " +
                "Sambungkan lewat tab Host ID dengan kata sandi dari klien.");
        return new ConnectPlan(ConnectRoute.Classic, null, digits, claim.JoinToken, title, null);
    }

    public static string ClaimError(SessionRequestClaim claim)
    {
        var raw = claim.Error ?? "tidak diketahui";
        // Matching is by substring of the server's English error text, case-insensitive; "already
        // claimed" is checked before "closed".
        if (raw.Contains("already claimed", StringComparison.OrdinalIgnoreCase))
            return claim.ClaimedBy is { Length: > 0 } by ? $"Sudah diambil {by}."
                                                         : "Sudah diambil staf lain.";
        if (raw.Contains("closed", StringComparison.OrdinalIgnoreCase))
            return "Permintaan ini sudah ditutup.";
        if (raw.Contains("no such request", StringComparison.OrdinalIgnoreCase))
            return "Permintaan ini tidak ditemukan.";
        return $"Gagal mengambil permintaan: {raw}";
    }

    /// <summary>Indonesian for a `session.open` refusal reason.</summary>
    public static string ConnectError(string reason) => reason switch
    {
        "join-token-invalid" => "Token sambung tidak berlaku (sudah dipakai atau kedaluwarsa). "
                              + "Ambil ulang permintaannya.",
        "no-such-host" => "Komputer itu sedang tidak tersambung ke relay.",
        "already-in-session" => "Komputer itu sedang dalam sesi lain.",
        _ => $"Gagal tersambung: {reason}",
    };

    /// <summary>`123456789` → `123 456 789`; any other shape is shown as-is.</summary>
    public static string SpacedId(string id)
    {
        // Only a nine-digit id is regrouped 3-3-3, e.g. "123-456-789" becomes "123 456 789"; any
        // other digit count returns the input unchanged, separators included.
        var digits = new string(id.Where(char.IsDigit).ToArray());
        return digits.Length == 9 ? $"{digits[..3]} {digits[3..6]} {digits[6..]}" : id;
    }
}
