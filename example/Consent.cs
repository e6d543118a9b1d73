/*
 * Example host, privacy part: reads the consent values (a restart reads what the last run
 * stored), sets GDPR, CCPA and COPPA and reads them back, shows what the next request to the
 * ad server carries, and passes a value the SDK does not know.
 */
using System;
using System.Linq;
using System.Threading;
using DraleRel;

internal static partial class Program
{
    private static void ShowConsent(ZentezaAd ad, AdServer.LocalAdServer server)
    {
        var sdk = ad.Controller;
        Console.WriteLine($"Stored consent: GDPR={sdk.GetCurrentConsentStatus()?.ToString() ?? "unknown"} version='{sdk.GetConsentMessageVersion()}', CCPA={AdFactory.GetCcpaStatus()}, COPPA={AdFactory.GetCoppaStatus()}");

        bool accept = sdk.GetCurrentConsentStatus() != ConsentDecision.ZentezaConsentAccepted;
        sdk.UpdateConsentStatus(accept ? ConsentDecision.ZentezaConsentAccepted : ConsentDecision.ZentezaConsentDenied, accept ? "2" : "3");
        AdFactory.UpdateCcpaStatus(accept ? CcpaConsentStatus.OptedOut : CcpaConsentStatus.OptedIn);
        AdFactory.UpdateCoppaStatus(!AdFactory.GetCoppaStatus());
        Console.WriteLine($"Set consent: GDPR={sdk.GetCurrentConsentStatus()} version='{sdk.GetConsentMessageVersion()}', CCPA={AdFactory.GetCcpaStatus()}, COPPA={AdFactory.GetCoppaStatus()}");

        // The next request carries them: load an ad and look at what the stand-in got.
        int seen = server.Requests.Length;
        ad.LoadAd("DEFAULT-0001");
        WaitUntil(() => server.Requests.Skip(seen).Any(r => r.Path == "/ads"), 10);
        var request = server.Requests.Skip(seen).FirstOrDefault(r => r.Path == "/ads");
        var user = request == null ? null : System.Text.Json.Nodes.JsonNode.Parse(request.Body)?["user"];
        foreach (var part in new[] { "gdpr", "ccpa", "coppa" })
            Console.WriteLine($"Next /ads request carries {part}: {user?[part]?.ToJsonString()}");
        // SDK vision, which the config turned on, reports the views counted so far.
        Console.WriteLine($"  and views counted by SDK vision: {user?["vision"]?["aggregate"]?[0]?["total_view_count"]}");

        // A decision the SDK does not know is stored as unknown.
        sdk.UpdateConsentStatus((ConsentDecision)99, "4");
        Console.WriteLine($"After an unknown decision: GDPR={sdk.GetCurrentConsentStatus()?.ToString() ?? "unknown"}");
        sdk.UpdateConsentStatus(accept ? ConsentDecision.ZentezaConsentAccepted : ConsentDecision.ZentezaConsentDenied, accept ? "2" : "3");
    }
}
