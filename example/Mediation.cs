/*
 * Example host, mediation part: the app's mediation partner (here the ad-server stand-in) takes
 * the SDK's super token and answers with ad markup, which the app loads and plays.
 */
using System;
using System.Threading;
using DraleRel;

internal static partial class Program
{
    private static void PlayMediatedAd(ZentezaAd ad, AdServer.LocalAdServer server, string appId)
    {
        const string placement = "HB-0006";
        string token = ad.Controller.GetMediationSuperToken(placement, 10240);
        Console.WriteLine($"Super token: {token.Length} chars");
        string markup = server.MediationMarkup(appId, placement, token);
        Console.WriteLine("LoadMediatedAd: " + ad.LoadMediatedAd(placement, markup));
        WaitUntil(() => ad.IsMediatedAdPlayable(placement, markup), 20);
        Console.WriteLine("IsMediatedAdPlayable: " + ad.IsMediatedAdPlayable(placement, markup));
        Console.WriteLine("PlayMediatedAd: " + ad.PlayMediatedAd(placement, new AdConfig(), markup).AsTask().Result);
        FindAdPage(TimeSpan.FromSeconds(10))?.RaiseScriptNotify("mraid://close");
        Thread.Sleep(2000);
        const string malformed = "{\"version\":2,\"adunit\":\"not an ad\"}";
        Console.WriteLine($"Malformed markup: LoadMediatedAd={ad.LoadMediatedAd(placement, malformed)}, IsMediatedAdPlayable={ad.IsMediatedAdPlayable(placement, malformed)}");
    }
}
