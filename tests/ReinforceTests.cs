// Reinforce and No Weather Damage on the stand-in game's building pieces, switched from the panel's
// Player tab while the pieces' own updates run.
using UnityEngine;
using Xunit;

public class ReinforceTests
{
    /// <summary>
    /// Fails the test naming the caption when no button with it was found, then waits half a second
    /// so the toggle takes effect.
    /// </summary>
    static void Click(string caption)
    {
        Assert.True(Frames.Click(caption), caption);
        Frames.Wait(0.5f);
    }

    static void Open(EnvSetup weather)
    {
        Run.World(() => StandIn.Host("Ragnhild", "Steam_1", "Steam_1"));
        EnvMan.instance.m_currentEnv = weather;
        // F5 opens the panel; the two frames let it draw before the Player tab is clicked.
        Frames.Press(KeyCode.F5);
        Frames.Run(2);
        Click("P L A Y E R");
    }

    // A piece placed as the game places one: its object with a view on a new ZDO, then OnPlaced.
    static ZDO Place(out WearNTear piece)
    {
        GameObject go = new GameObject("wood_wall");
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "wood_wall".GetStableHashCode());
        go.AddComponent<ZNetView>().SetZDO(zdo);
        piece = go.AddComponent<WearNTear>();
        piece.OnPlaced();
        return zdo;
    }

    [Fact]
    public void ReinforcedPiecesTakeNoDamageWearOrCollapse()
    {
        // Reinforce is on for the first piece and off for the second, so the flag is fixed on each
        // ZDO at placement.
        Open(new EnvSetup { m_name = "Rain", m_rain = true });
        Click("Reinforce");
        ZDO strong = Place(out WearNTear reinforced);
        Click("Reinforce");
        ZDO plain = Place(out WearNTear unreinforced);
        Assert.True(strong.GetBool("hs_reinforced"));
        Assert.False(plain.GetBool("hs_reinforced"));

        // ApplyDamage returns false for the reinforced piece and true for the plain one.
        Assert.False(reinforced.ApplyDamage(30f));
        Assert.True(unreinforced.ApplyDamage(30f));
        Frames.Wait(3f);
        Assert.Equal(100f, strong.GetFloat("health"));
        // The plain piece lost the 30 points of damage and then some rain wear over three seconds.
        Assert.InRange(plain.GetFloat("health"), 60f, 69f);

        reinforced.m_support = unreinforced.m_support = 0f;
        Frames.Wait(1.1f);
        // With no support the plain piece breaks and is destroyed, so Unity's == compares it equal
        // to null; the reinforced one stays.
        Assert.True(reinforced != null && unreinforced == null);
    }

    [Fact]
    public void NoWeatherDamageHoldsOffRainAshAndSnow()
    {
        Open(new EnvSetup { m_name = "Storm", m_rain = true, m_ash = true, m_snow = true });
        Click("No Weather Damage");
        ZDO zdo = Place(out WearNTear piece);
        Frames.Wait(3f);
        Assert.Equal(100f, zdo.GetFloat("health"));
        // The piece is held at full health without setting its snow immunity flag.
        Assert.False(piece.m_snowDamageImmune);

        Click("No Weather Damage");
        Frames.Wait(2f);
        // Once the setting is off, weather wears the piece down within two seconds.
        Assert.InRange(zdo.GetFloat("health"), 90f, 97f);
    }
}
