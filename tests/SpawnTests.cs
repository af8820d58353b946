/*
 * Drives the spawn tab of an in-game panel the way a player would, then reads back what Frames
 * recorded as drawn. Panel opens the tab with F5 and its caption, clicks captions and types into
 * text fields. Each test starts a hosted world and loads prefabs with StandIn.LoadPrefabs, then
 * picks a category and a search text. Tiles and Count read the grid's tooltips and its result
 * count. The waits after clicks and typing let frames and animations settle before anything drawn
 * is read.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>Drives the open panel: a tab, a click on a caption, text into the nth text field.</summary>
static class Panel
{
    public static void Open(string tab)
    {
        // F5 opens the panel, and the two frames let it draw before its tab caption can be
        // clicked.
        Frames.Press(KeyCode.F5);
        Frames.Run(2);
        Click(tab);
        Frames.Wait(0.2f); // the tab's slide-in settles
        // Close is clicked only when it is drawn, so Open works whether or not an overlay was left
        // open.
        if (Frames.Drawn.Exists(d => d.Text == "Close")) Click("Close"); // an overlay left open
    }

    public static void Click(string caption, int nth = 0)
    {
        // A failed click reports a dump of everything drawn, showing which captions were there
        // instead.
        Assert.True(Frames.Click(caption, nth), caption + " is not drawn:\n" + Frames.Dump());
        Frames.Run(2);
    }

    public static void Type(int field, string text)
    {
        // Text fields are counted in drawn order, and Show types its search into index 0.
        Frames.MouseDown(Frames.Drawn.FindAll(d => d.Kind == "TextField")[field].Rect.center);
        Frames.Run(1);
        Frames.TypeText(null, text);
        Frames.Run(2);
    }
}

public class SpawnTests
{
    // The tiles the grid shows, by tooltip, and the count over it.
    static List<string> Tiles() => Frames.Drawn.FindAll(d => d.Kind == "Button" && d.Text == "" && !string.IsNullOrEmpty(d.Tip)).ConvertAll(d => d.Tip);
    static string Count() => Frames.Drawn.Find(d => d.Text.EndsWith(" results")).Text;

    static void Show(string category, string search = "")
    {
        Panel.Click(category);
        Panel.Type(0, search);
        Frames.Wait(0.2f); // the grid's fade-in settles
    }

    [Fact]
    public void TileClickSpawnsThatManyAtThatLevelOnceThePrefabsLoad()
    {
        Run.World(() => StandIn.Host("Ragnhild", "Steam_76561190000000001"));
        Panel.Open("S P A W N");
        // Until prefabs load, the tab shows this waiting message instead of a grid.
        Assert.Contains(Frames.Drawn, d => d.Text == "Waiting for the world to finish loading.");

        StandIn.LoadPrefabs();
        Frames.Run(2);
        Show("B E A S T S");
        Panel.Click("x5");
        Rect level = Frames.Drawn.Find(d => d.Text == "Level").Rect;
        // The level field is the text field on the Level caption's row and to its right; typing 3
        // there with x5 chosen should spawn five boars at level 3.
        Panel.Type(Frames.Drawn.FindAll(d => d.Kind == "TextField").FindIndex(d => d.Rect.x > level.x && d.Rect.y == level.y), "3");
        Panel.Click("Boar");

        List<Character> boars = Character.GetAllCharacters().FindAll(c => c.gameObject.name == "Boar(Clone)");
        Assert.Equal(5, boars.Count);
        foreach (Character boar in boars)
        {
            Assert.Equal(3, boar.m_nview.GetZDO().GetInt("level"));
            // Each spawned boar must stand within 5 units of the local player.
            Assert.True(Vector3.Distance(boar.transform.position, Player.m_localPlayer.transform.position) < 5f);
        }
    }

    [Fact]
    public void SearchMatchesDisplayOrPrefabNameCaseAndSpacesAside()
    {
        Run.World(() => StandIn.Host("Ragnhild", "Steam_76561190000000001"));
        StandIn.LoadPrefabs();
        Panel.Open("S P A W N");
        Show("A L L", "  IRON   sword ");
        // Case and extra spaces, inner ones included, are ignored, so "  IRON   sword " matches
        // "Iron sword".
        Assert.Equal(new[] { "Iron sword (SwordIron)" }, Tiles());
        Show("A L L", "boar");
        // "boar" matches either the display name or the prefab name, so the trophy, the cooked
        // meat and the beast itself are all listed.
        Assert.Equal(new[] { "Boar trophy (TrophyBoar)", "Cooked boar meat (CookedMeat)", "Boar" }, Tiles());
        Show("I T E M S", "trophyBOAR");
        Assert.Equal(new[] { "Boar trophy (TrophyBoar)" }, Tiles());
        Show("I T E M S", "bone"); // no translation: the prefab name stands in
        Assert.Equal(new[] { "BoneFragments" }, Tiles());
        Show("I T E M S", "dragon");
        Assert.Equal("0 results", Count());
        Assert.Contains(Frames.Drawn, d => d.Text == "Nothing matches that search.");
    }

    [Fact]
    public void CategoriesPickTheirOwnAndTheKindOnlyNarrowsItems()
    {
        Run.World(() => StandIn.Host("Ragnhild", "Steam_76561190000000001"));
        StandIn.LoadPrefabs();
        Panel.Open("S P A W N");
        Show("I T E M S");
        Panel.Click("Materials");
        // Within Items, the Materials kind narrows the list to these two.
        Assert.Equal(new[] { "BoneFragments", "Wood" }, Tiles());
        Show("B E A S T S");
        Assert.Equal(new[] { "Boar", "Greydwarf", "Neck" }, Tiles());
        Show("P I E C E S");
        Assert.Equal(new[] { "Wood wall (wood_wall)", "Workbench (piece_workbench)" }, Tiles());
        Show("O T H E R");
        Assert.Equal(new[] { "Pinetree_01", "rock4_copper" }, Tiles());
        Show("A L L"); // the player and what is not networked are never listed
        // All counts 15, and Items with the kind set back to All shows 8, where Materials showed
        // 2.
        Assert.Equal("15 results", Count());
        Show("I T E M S");
        Panel.Click("All");
        Assert.Equal("8 results", Count());
    }
}
