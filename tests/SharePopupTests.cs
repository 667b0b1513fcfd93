/*
 * Checks the share pop-ups sent as event 169. When the host buys, one event goes to every other
 * actor but not to the buyer, holding the tag string and a "<name> shared <upgrade>" line; a later
 * distribution of more than one level adds "(+n)". When a teammate buys on the host, the host
 * draws the line itself and sends nothing. The second test plays a client, and a pop-up shows only
 * if it comes from the current master client while ShowPopups is on.
 */
using System.Linq;
using Photon.Pun;
using SharedUpgradesPlus.Models;
using SharedUpgradesPlus.Services;
using UnityEngine;
using Xunit;

namespace SharedUpgradesFix.Tests;

/// <summary>
/// Being in the "plugin" collection makes xUnit run these tests one at a time against the same
/// booted plug-in and room.
/// </summary>
[Collection("plugin")]
public class SharePopupTests
{
    [Fact]
    public void TheHostTellsEachReceiverWhatWasSharedAndNotTheBuyer()
    {
        // Disposed when the method ends, which puts back the levels and settings the purchases
        // change.
        using var kept = new SupSharing();
        // The outbox size is taken before the buy, so the checks below see only the events this
        // purchase causes.
        int sent = PhotonNetwork.Outbox.Count;
        Run.Buy(Run.Host, "PlayerThrowStrength");
        // Assert.Single fails on none or on two, so exactly one pop-up event must follow the buy.
        var popup = Assert.Single(PhotonNetwork.Outbox.Skip(sent), e => e.Code == 169);
        Assert.Equal([2], popup.Options.TargetActors);
        Assert.Equal(new object[] { "SUPFIX1", "Host shared Throw" }, popup.Content);
        DistributionService.DistributeUpgrade(new UpgradeContext { PlayerName = "Host", SteamID = Run.HostId }, "playerUpgradeThrow", 2);
        Assert.Equal("Host shared Throw (+2)", ((object[])PhotonNetwork.Outbox.Last().Content)[1]);
        // The teammate buys on the host: the local receiver sees it at once, with no event.
        sent = PhotonNetwork.Outbox.Count;
        Run.Buy(Run.Teammate, "PlayerGrabRange");
        Engine.Step();
        Assert.Contains(GUI.Drawn, d => d.Text == "Teammate shared Range");
        Assert.DoesNotContain(GUI.Drawn, d => d.Text.StartsWith("Host shared"));
        Assert.DoesNotContain(PhotonNetwork.Outbox.Skip(sent), e => e.Code == 169);
        // Letting PopupSeconds run out clears every drawn pop-up before the next test in the
        // collection.
        Engine.Run(Plugin.PopupSeconds.Value + 0.5f);
    }

    [Fact]
    public void AClientShowsPopupsFromTheMasterOnlyWhileShowSharePopupsIsOn()
    {
        var room = PhotonNetwork.CurrentRoom;
        var host = PhotonNetwork.LocalPlayer;
        bool show = Plugin.ShowPopups.Value;
        // With actor 2 as master, the local player handles the deliveries below as a client.
        room.SetMasterClient(room.Players[2]);
        try
        {
            PhotonNetwork.Deliver(169, new object[] { "SUPFIX1", "Teammate shared Crouch Rest" }, 2);
            // Actor 3 is not the master, so this line is dropped.
            PhotonNetwork.Deliver(169, new object[] { "SUPFIX1", "Someone shared Stamina" }, 3);
            Plugin.ShowPopups.Value = false;
            PhotonNetwork.Deliver(169, new object[] { "SUPFIX1", "Teammate shared Launch" }, 2);
        }
        finally
        {
            // Master and setting are put back before the step; the checks after it show that each
            // event was accepted or dropped when it arrived.
            room.SetMasterClient(host);
            Plugin.ShowPopups.Value = show;
        }
        Engine.Step();
        Assert.Contains(GUI.Drawn, d => d.Text == "Teammate shared Crouch Rest");
        Assert.DoesNotContain(GUI.Drawn, d => d.Text is "Someone shared Stamina" or "Teammate shared Launch");
        Engine.Run(Plugin.PopupSeconds.Value + 0.5f);
        Assert.DoesNotContain(GUI.Drawn, d => d.Text == "Teammate shared Crouch Rest");
    }
}
