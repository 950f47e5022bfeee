using System;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace NorvaNo.TrayAgent;

/// <summary>
/// Tells whether a Linux desktop can show a tray icon: a StatusNotifierWatcher owns its name on
/// the session bus.
/// </summary>
internal sealed class DBusTrayCapabilityProbe
{
    private const string WatcherName = "org.kde.StatusNotifierWatcher";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>No session bus, an error or no answer within 2 s counts as no tray host.</summary>
    public bool IsTrayHostAvailable()
    {
        try
        {
            var probe = Task.Run(WatcherHasOwnerAsync);
            return probe.Wait(Timeout) && probe.Result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<bool> WatcherHasOwnerAsync()
    {
        var address = DBusAddress.Session;
        if (string.IsNullOrEmpty(address))
        {
            return false;
        }

        using var connection = new DBusConnection(address);
        await connection.ConnectAsync();

        MessageBuffer message;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: "org.freedesktop.DBus",
                path: "/org/freedesktop/DBus",
                @interface: "org.freedesktop.DBus",
                member: "NameHasOwner",
                signature: "s");
            writer.WriteString(WatcherName);
            message = writer.CreateMessage();
        }

        return await connection.CallMethodAsync(message, static (Message reply, object? _) => reply.GetBodyReader().ReadBool(), null);
    }
}
