namespace Melromex.Controller.Training;

/// <param name="Route">Apa yang harus dilakukan sekarang — lihat <see cref="ConnectRoute"/>.</param>
/// <param name="DeviceId">Perangkat terdaftar yang dipakai, bila ada.</param>
/// <param name="HostId">Perangkat relay yang dipakai, bila ada.</param>
/// <param name="JoinToken">Token untuk bergabung.</param>
/// <param name="Label">Nama perangkat untuk ditampilkan.</param>
/// <param name="Error">Alasan bila tak ada rute.</param>
public sealed record ConnectPlan(ConnectRoute Route, long? DeviceId, string? HostId, string? JoinToken, string? Label, string? Error)
{
    // Token tidak ikut dicetak.
    public override string ToString()
        => $"ConnectPlan {{ Route = {Route}, DeviceId = {DeviceId}, HostId = {HostId}, Label = {Label}, Error = {Error} }}";
}
