using UnityEngine;
using Cocoon.Data;
using TOAST.RealTime;

/// <summary>
/// Joins the game to the realtime SDK, on the object tagged "mynetworkmgr" (with NetworkManager,
/// NetworkManagerHUD and a master-owned NetworkIdentity). It is no listener (the manager would send its own
/// OnConnected back to itself), sets up on OnStart, once joined and online; it sends each
/// message to the other client as an RPC of that identity keyed by Keys, and applies what arrives.
/// </summary>
public class netmgr : NetworkBehaviour
{
	private NetworkManager m_NetMgr;
	private NetworkIdentity m_Identity;

	void Start()
	{
		m_NetMgr = GetComponent<NetworkManager>();
		m_Identity = GetComponent<NetworkIdentity>();
	}

	/// <summary>
	/// 100..105 an action of player iIndex, 2 the sender caught the ball, 3 the sender was hit.
	/// </summary>
	public void SendMsg(int iType, int iIndex)
	{
		DataObject data = new DataObject();
		data.SetInt32((byte)Keys.Status, iType);
		data.SetInt32((byte)Keys.Index, iIndex);
		data.SetInt32((byte)Keys.Whois, GameMode.myIndex);
		m_NetMgr.RPC(m_Identity, "OnRecvMsg", data, CacheOperation.None);
	}

	void OnRecvMsg(DataObject data)
	{
		int iType = data.GetValue<int>((byte)Keys.Status);
		int iIndex = data.GetValue<int>((byte)Keys.Index);
		int iWho = data.GetValue<int>((byte)Keys.Whois);
		BallCollision ball = GameObject.FindWithTag("ball").GetComponent<BallCollision>();

		if (iType >= 100 && iType <= 105)
		{
			GetPlayer(iIndex).Act(iType);
		}
		else if (iType == 2)
		{
			ball.CatchBall(GetPlayer(iWho));
		}
		else if (iType == 3)
		{
			ball.HitFly(GetPlayer(iWho));
			GameObject.FindWithTag("main").GetComponent<main_script>().Win(true);
		}
	}

	/// <summary>
	/// Once joined: the room's master throws first as index 1; the other player's button is
	/// hidden.
	/// </summary>
	void OnJoinedGame()
	{
		GameMode.myIndex = m_NetMgr.IsMaster ? 1 : 0;
		GetPlayer(0).Multi(1 - GameMode.myIndex);
		GetPlayer(1).Multi(1 - GameMode.myIndex);
		ShowNames();
	}

	public override void OnStart()
	{
		base.OnStart();
		OnJoinedGame();
	}

	public override void OnJoinedRoom(byte playerNr)
	{
		ShowNames();
	}

	void ShowNames()
	{
		if (m_NetMgr._roomInfo == null)
			return;

		foreach (Player p in m_NetMgr._roomInfo.Players.Values)
		{
			player pl = GetPlayer(p.IsLocal ? GameMode.myIndex : 1 - GameMode.myIndex);
			pl.SetNickName(p.NickName);
			pl.ShowName(true);
		}
	}

	player GetPlayer(int iIndex)
	{
		return GameObject.Find(iIndex == 1 ? "character" : "character2").GetComponent<player>();
	}
}
