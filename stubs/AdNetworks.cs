// Stand-ins for the two ad networks that src/MyFile.cs calls, not the networks: they log what they
// would do and show nothing. Banners is "admob", AdVideoManager is "unityads".
using System.Collections.Generic;
using UnityEngine;

public static class Banners
{
    static readonly HashSet<string> loadedZones = new HashSet<string>();

    public static void inicializar()
    {
        Debug.Log("admob: initialized");
    }

    public static void setupInterstitial(string zoneId)
    {
        loadedZones.Add(zoneId);
        Debug.Log("admob: interstitial " + zoneId + " set up");
    }

    public static void showInterstitial(string zoneId)
    {
        if (loadedZones.Contains(zoneId))
            Debug.Log("admob: showing interstitial " + zoneId);
        else
            Debug.Log("admob: interstitial " + zoneId + " is not loaded");
    }
}

public static class AdVideoManager
{
    public static void ShowInterstitialVideo(string placement)
    {
        Debug.Log("unityads: showing video " + placement);
    }
}
