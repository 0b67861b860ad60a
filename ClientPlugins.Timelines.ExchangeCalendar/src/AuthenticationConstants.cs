/*
 * Holds the MSAL app registration values, the redirect URI and the Graph permission scopes
 * requested at sign-in.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{ 
    public const string ClientId = "YOUR_CLIENT_ID";
    public const string ReplyUri = "http://localhost";
    public static string[] GraphScopes = { "User.Read", "Calendars.Read", "Mail.Read", "MailboxSettings.Read" };
}
