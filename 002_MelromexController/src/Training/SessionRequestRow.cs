using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>
/// Dibuat dari <see cref="SessionRequestInfo"/> saat disiarkan lewat layanan relai.
/// </summary>
/// <param name="Id">Id yang diberikan layanan relai.</param>
/// <param name="Title">Judul baris di daftar (nama peserta atau judul paket).</param>
/// <param name="Meta">Baris keterangan: waktu diajukan, relai, identitas yang diminta.</param>
/// <param name="Training">Berasal dari paket training?</param>
/// <param name="Claimed">Sedang ditangani operator lain.</param>
public sealed record SessionRequestRow(long Id, string Title, string Meta, bool Training, bool Claimed, SessionRequestInfo Request)
{
    /// <summary>
    /// Text read out by accessibility tools for this row.
    /// </summary>
    public string Automation => $"{Title} — {Meta}";
}
