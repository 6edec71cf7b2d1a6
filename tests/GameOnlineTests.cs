using System.Collections.Generic;
using System.Linq;
using Cocoon;
using Cocoon.Data;
using TOAST.RealTime;
using UnityEngine;
using Xunit;

/// <summary>The online game (mode 3): the start's scene against the server stand-in and a plain connection as the other client.</summary>
public class GameOnlineTests : NetworkScene
{
    private Remote _other;

    /// <summary>The game messages (Keys.Status) the other client got from the start.</summary>
    private List<int> Got => _other.Got(EventCode.RPC).Select(d => d.GetValue<DataObject>((byte)EventParameterKey.DATA).GetValue<int>((byte)Keys.Status)).ToList();

    /// <summary>The other client sends a game message as its netmgr does: an RPC of the master-owned identity.</summary>
    private void Send(int type, int index)
    {
        var msg = new DataObject();
        msg.SetInt32((byte)Keys.Status, type);
        msg.SetInt32((byte)Keys.Index, index);
        msg.SetInt32((byte)Keys.Whois, 1);
        var args = new DataObject();
        args.SetInt32((byte)EventParameterKey.NETWORK_ID, Object.FindObjectOfType<NetworkIdentity>().ID);
        args.SetString((byte)EventParameterKey.NETWORK_BEHAVIOURID, "OnRecvMsg");
        args.SetDataObject((byte)EventParameterKey.DATA, msg);
        _other.Raise(EventCode.RPC, args);
    }

    /// <summary>The start's player 0 acts once the ball comes near its glove, and catches it.</summary>
    private void Catch(string count)
    {
        Run(() => GameTests.Ball.m_FlyBall && GameTests.Ball.transform.position.x < GameTests.Glove(0).position.x + 3f);
        Scene.Command("act 0");
        Run(() => Scene.Read(GameTests.Ball.m_BallCount) == count);
        Run(() => Scene.Player(0).m_btnSprite.sprite.name == "ui001");
    }

    [Fact]
    public void Joins_through_the_hud_plays_against_the_other_client_and_acts_by_itself_after_the_click_timeout()
    {
        _other = Other("bob");
        GameMode.iMode = 3;
        Scene.Lobby = LobbyUrl;
        Scene.AppKey = "appkey";
        Scene.RoomType = "test";
        Scene.Nick = "alice";
        Scene.Register();
        Engine.LoadLevel(0);

        // Joins through the HUD; bob is the room's master and throws first as index 1, so the start plays index 0.
        Run(() => Engine.GuiButtons.Contains("Connect"));
        Scene.Command("type alice");
        Scene.Command("click Connect");
        Run(() => RealTimeNetwork.NetStatus == NetStates.RoomAssigned);
        Engine.Run(0.1f);
        Assert.Equal(0, GameMode.myIndex);
        Assert.Contains("player 0: button ui002, nickname alice\nplayer 1: button hidden, nickname bob", Scene.Show());
        Scene.Command("act 1");
        Assert.DoesNotContain("m_iIndex=1", Output);

        // Bob throws; the start catches in time: its act and its catch reach bob. Its act in time stops the timeout.
        Send(100, 1);
        Catch("1");
        Assert.Equal(new[] { 101, 2, 2, 2 }, Got);
        float caught = Time.time;
        Scene.Command("act 0");
        Run(() => GameTests.Ball.m_FlyBall && GameTests.Ball.m_iAttackIndex == 0);

        // Bob catches and throws back: the start's players follow. Without an act for 15 s it acts by itself.
        Send(2, 1);
        Run(() => Scene.Read(GameTests.Ball.m_BallCount) == "2");
        Send(103, 1);
        Catch("3");
        float ready = Time.time;
        Run(() => Got.Count(t => t == 103) == 2);
        Assert.InRange(Time.time - ready, 15f, 15.2f);
        Assert.True(Time.time - caught > 16f);

        // Bob is hit by the start's throw: the start shows it knocked flying and the win panel.
        Run(() => GameTests.Ball.m_FlyBall && GameTests.Ball.m_iAttackIndex == 0);
        Send(3, 1);
        Run(() => Scene.Player(1).m_btnSprite.sprite.name == "ui003");
        Assert.EndsWith("panels: win", Scene.Show());
    }
}
