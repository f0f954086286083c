// The engine's and the game's part: add the manager, load its rules, then ask for an interstitial
// at each key point named on standard input, one a line.
using System;
using UnityEngine;

new GameObject().AddComponent<InterstialManager>();
InterstialManager.GetInterstitialsFromServer();
string line;
while ((line = Console.ReadLine()) != null)
{
    var keyPoint = (InterstialManager.KeyPoint)Enum.Parse(typeof(InterstialManager.KeyPoint), line.Trim());
    Console.WriteLine(keyPoint + ": " + (InterstialManager.showInterstitial(keyPoint) ? "shown" : "not shown"));
}
