// Plain stand-in for the ConsoliAds ad service, which cannot run here: it shows no ad, it prints
// which placement would be shown, and returns the rate-us address that the host sets.
using System;

public class ConsoliAds
{
    public static ConsoliAds Instance = new ConsoliAds();

    public string rateUsURL;

    public void ShowInterstitial(int placement) => Console.WriteLine("ConsoliAds: interstitial " + placement + " shown");

    public string RateUsURL() => rateUsURL;
}
