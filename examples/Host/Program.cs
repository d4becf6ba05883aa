// The start: does the host's part and no more. It builds the stand-in scene, loads the mod as the loader
// does, raises the scene load, runs a few seconds of frames, prints Stan's arsenal listings and unloads.
using System;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.StandIn;
using MelonLoader;

var scene = StandInScene.Build();
var mod = MelonLoaderHost.Load(Assembly.Load("ScheduleIEndgameArsenal"));
MelonLoaderHost.SceneWasLoaded(1, "Main");
scene.RunFor(5f);

Console.WriteLine("Stan's arsenal:");
foreach (var row in scene.Shop.listingUI.Where(ui => ui.Listing.Item.ID.StartsWith("eg_", StringComparison.Ordinal)))
{
    var item = row.Listing.Item;
    Console.WriteLine($"  {item.Name,-26} {row.PriceLabel.text,10}  rank {item.RequiredRank.Rank.ToString().Replace('_', ' ')} {item.RequiredRank.Tier}" +
                      $"  {(row.Icon.sprite != null ? "portrait" : "no portrait")}");
}
MelonLoaderHost.Unload(mod);
