/*
 * Holds the SMTP and sender settings in static properties, so every caller in the process shares
 * the same values. SslOnConnect starts as true, and the other properties start at their type
 * defaults.
 */
namespace BrideFen.Helpers;

public static class EmailSenderConfig
{
    public static bool IsDevelopment
    {
        get;
        set;
    }

    public static string SenderName
    {
        get;
        set;
    }

    public static string ReplyTo
    {
        get;
        set;
    }

    public static string Host
    {
        get;
        set;
    }

    public static bool Ssl
    {
        get;
        set;
    }

    public static int Port
    {
        get;
        set;
    }

    public static string Username
    {
        get;
        set;
    }

    public static string Password
    {
        get;
        set;
    }

    private static string _from;
    public static string From
    {
        // An unset or blank _from falls back to Username, so a From set to whitespace reads back
        // as Username.
        get => string.IsNullOrWhiteSpace(_from) ? Username : _from!;
        set => _from = value!;
    }

    public static string WwwRootPath
    {
        get;
        set;
    }

    public static List<string> AllowedDomains
    {
        get;
        set;
    }

    public static bool SslOnConnect { get; set; } = true;
}
