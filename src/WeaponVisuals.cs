using System.Collections.Generic;
using UnityEngine;

namespace ScheduleIEndgameArsenal;

/// <summary>
/// Placeholder models of the arsenal guns and their ammunition, a few scaled boxes each. The
/// callers find parts by the names of the direct children, so those names are fixed.
/// </summary>
internal static class WeaponVisuals
{
    /// <summary>
    /// The gun points along +Z. Its muzzle sits near AvatarWeapons' muzzle offsets and its fore-end
    /// around HandPoses' palm markers.
    /// </summary>
    public static GameObject Build(string id, Transform parent)
    {
        // AvatarWeapons and WeaponAnimations find the model by this name.
        var model = Root(id + "_OriginalModel", parent);
        var t = model.transform;
        switch (id)
        {
            case "eg_auto_pistol":
                Part(t, "Frame", new(0, .07f, .09f), new(.028f, .025f, .18f));
                Part(t, "Grip", new(0, .01f, 0), new(.03f, .1f, .045f));
                Part(t, "Slide", new(0, .1f, .1f), new(.03f, .035f, .2f));
                Part(t, "FrontSight", new(0, .121f, .19f), new(.006f, .008f, .006f));
                Part(t, "RearSightLeft", new(-.008f, .121f, .012f), new(.005f, .008f, .006f));
                Part(t, "RearSightRight", new(.008f, .121f, .012f), new(.005f, .008f, .006f));
                Part(t, "EjectionPort", new(.0155f, .105f, .085f), new(.002f, .014f, .03f));
                for (var i = 0; i < 5; i++)
                {
                    Part(t, "SlideSerrationL" + i, new(-.0155f, .1f, .015f + i * .008f), new(.002f, .025f, .003f));
                    Part(t, "SlideSerrationR" + i, new(.0155f, .1f, .015f + i * .008f), new(.002f, .025f, .003f));
                }
                Magazine(t, id, new(0, .005f, 0));
                break;
            case "eg_m4":
                Part(t, "Stock", new(0, .06f, -.2f), new(.035f, .06f, .2f));
                Part(t, "Grip", new(0, .01f, -.04f), new(.03f, .08f, .035f));
                Part(t, "Receiver", new(0, .08f, .05f), new(.04f, .06f, .3f));
                Part(t, "Handguard", new(0, .075f, .29f), new(.045f, .045f, .18f));
                Part(t, "Barrel", new(0, .095f, .43f), new(.015f, .015f, .1f));
                Magazine(t, id, new(0, .02f, .1f));
                break;
            default:
                Part(t, "Stock", new(0, .05f, -.25f), new(.04f, .08f, .3f));
                Part(t, "Grip", new(0, 0, -.06f), new(.03f, .08f, .035f));
                Part(t, "Receiver", new(0, .07f, .05f), new(.045f, .05f, .3f));
                Part(t, "Scope", new(0, .13f, .05f), new(.035f, .035f, .28f));
                Part(t, "Forend", new(0, .06f, .3f), new(.045f, .04f, .2f));
                Part(t, "Barrel", new(0, .095f, .5f), new(.018f, .018f, .42f));
                Magazine(t, id, new(0, .03f, .1f));
                break;
        }
        return model;
    }

    /// <summary>
    /// The ammunition pack is the gun's magazine on its own, centred on the model's origin.
    /// </summary>
    public static GameObject BuildAmmo(string id, Transform parent)
    {
        var model = Root(id + "_AmmoModel", parent);
        Magazine(model.transform, id, Vector3.zero);
        return model;
    }

    /// <summary>The parts that move with the magazine, as the part animations find them.</summary>
    internal static string[] MagazineParts(string id) => id == "eg_m4"
        ? new[] { "MagazineUpper", "MagazineLower", "MagazineFloor" }
        : new[] { "Magazine", "MagazineFloor" };

    /// <summary>The pistol's parts that move with its slide.</summary>
    internal static string[] SlideParts()
    {
        var names = new List<string> { "Slide", "FrontSight", "RearSightLeft", "RearSightRight", "EjectionPort" };
        for (var i = 0; i < 5; i++) { names.Add("SlideSerrationL" + i); names.Add("SlideSerrationR" + i); }
        return names.ToArray();
    }

    static GameObject Root(string name, Transform parent)
    {
        var model = new GameObject(name);
        if (parent != null) model.transform.SetParent(parent, false);
        return model;
    }

    // Part names are those WeaponAnimations and RemoteWeaponAnimations move during a reload.
    static void Magazine(Transform model, string id, Vector3 at)
    {
        if (id == "eg_m4")
        {
            Part(model, "MagazineUpper", at + new Vector3(0, .03f, 0), new(.024f, .06f, .06f));
            Part(model, "MagazineLower", at + new Vector3(0, -.025f, .012f), new(.024f, .05f, .056f));
            Part(model, "MagazineFloor", at + new Vector3(0, -.054f, .016f), new(.03f, .008f, .064f));
            return;
        }
        var size = id == "eg_auto_pistol" ? new Vector3(.022f, .09f, .032f) : new Vector3(.03f, .05f, .07f);
        Part(model, "Magazine", at, size);
        Part(model, "MagazineFloor", at + new Vector3(0, -size.y * .5f, 0), new(size.x + .006f, .008f, size.z + .006f));
    }

    // A unit box scaled to size, its centre at position.
    static void Part(Transform model, string name, Vector3 position, Vector3 size)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // A held or shelved model must not push the player or the world around.
        Object.Destroy(part.GetComponent<Collider>());
        part.name = name;
        part.transform.SetParent(model, false);
        part.transform.localPosition = position;
        part.transform.localScale = size;
    }
}
