/*
 * Drives the hub window through the game's UI. Inspecting a hub opens the window in place of the
 * game's exchanger window, and the tests click its buttons by object name and read its text
 * fields. TwoHubs builds a hub on each of two planets. The tests then check mode and link changes,
 * the closing paths and the peer list.
 */
using System.Linq;
using EnergyHub;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WindowTests
{
    static Transform Find(Transform t, string name)
    {
        // Depth-first search that skips inactive objects, so a closed window or hidden button is
        // treated as absent.
        if (t.gameObject.name == name && t.gameObject.activeInHierarchy) return t;
        for (int i = 0; i < t.childCount; i++) { var f = Find(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }

    /// <summary>
    /// Null while the window is closed, since inactive objects are never matched.
    /// </summary>
    static Transform Window => Find(UIRoot.instance.overlayCanvas.transform, "EnergyHubWindow");
    static void Click(string name) => Find(Window, name).GetComponent<Button>().onClick.Invoke();
    static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }

    static (PlanetData[] planets, int sender, int receiver) TwoHubs()
    {
        Started.Once();
        var planets = Host.OpenSave(2, 2_000_000_000, 500_000_000);
        int s = Host.BuildHub(planets[0], new Vector3(0, 200, 0));
        int r = Host.BuildHub(planets[1], new Vector3(0, 200, 0));
        // Each planet is local for two frames, so the manager registers the hubs on both planets.
        GameMain.localPlanet = planets[0]; Frames(2);
        GameMain.localPlanet = planets[1]; Frames(2);
        return (planets, s, r);
    }

    [Fact]
    public void InspectingAHubOpensTheWindowWhoseButtonsSetTheModeAndLink()
    {
        var (planets, s, r) = TwoHubs();
        HubManager.Get(planets[0].id, s).mode = (int)HubMode.Send;
        var ui = UIRoot.instance.uiGame;
        ui.OnPlayerInspecteeChange(EObjectType.Entity, r);
        Assert.True(HubWindow.IsOpen);
        // The game's own exchanger window must stay closed while the hub window is shown.
        Assert.False(ui.exchangerWindow.active);
        // It takes the game's window look: its panel sprite, and a clone of its close button.
        Assert.Same(ui.exchangerWindow.GetComponent<Image>().sprite, Find(Window, "bg").GetComponent<Image>().sprite);

        Click("mRecv");
        var recv = HubManager.Get(planets[1].id, r);
        Assert.Equal((int)HubMode.Receive, recv.mode);
        // The frames let the window refresh its peer list, so the link button exists before it is
        // clicked.
        Frames(20);
        Click("link");
        Assert.Equal((planets[0].id, s), (recv.peerPlanetId, recv.peerEntityId));
        Frames(20);
        // A second click on a linked hub unlinks it, and peerPlanetId returns to -1.
        Click("link");
        Assert.Equal(-1, recv.peerPlanetId);

        // The window shows the hub's level, pool and grid as they change.
        Assert.StartsWith("1 / 20", Find(Window, "level").GetComponent<Text>().text);
        Assert.Contains("/ 100.00 GJ", Find(Window, "poolVal").GetComponent<Text>().text);
        Assert.StartsWith("已接入电网", Find(Window, "valGrid").GetComponent<Text>().text);
        // The Escape key counts as pressed for exactly one frame, then the set is cleared.
        Input.KeysDown.Add(KeyCode.Escape);
        Frames(1);
        Input.KeysDown.Clear();
        Assert.False(HubWindow.IsOpen);
        ui.OnPlayerInspecteeChange(EObjectType.Entity, r);
        // The cloned close button also closes the window.
        Find(Window, "close-btn").GetComponent<UIButton>().Click();
        Assert.False(HubWindow.IsOpen);
    }

    [Fact]
    public void TheWindowListsNoPeersWhenNoneSendAndMarksUnloadedOnes()
    {
        var (planets, s, r) = TwoHubs();
        UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, r);
        Click("mRecv");
        Frames(20);
        // With no hub in Send mode there is no peer row, so no link button is found.
        Assert.Null(Find(Window, "link"));

        HubManager.Get(planets[0].id, s).mode = (int)HubMode.Send;
        // With its factory removed, the sending planet counts as unloaded, so its row is listed
        // with online false.
        planets[0].factory = null;
        Frames(20);
        var rows = new System.Collections.Generic.List<PeerRow>();
        HubManager.FillPeers(HubManager.Get(planets[1].id, r), rows);
        Assert.False(rows.Single().online);
        // Another building opens the game's own window, and the hub window closes.
        UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 0);
        Assert.False(HubWindow.IsOpen);
    }
}
