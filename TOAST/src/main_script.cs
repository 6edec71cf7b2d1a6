using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.Apple.ReplayKit;

/// <summary>
/// The game's panels (menu, game over, win and lose) on the object tagged "main", the ad and the
/// screen recording.
/// </summary>
public class main_script : MonoBehaviour
{
	public GameObject m_objMenu;
	public GameObject m_objGameOver;
	public GameObject m_objWin;
	public GameObject m_objLose;
	public TextMesh m_txtLoser;

	/// <summary>
	/// Pausing stops game time; anything else lets it run.
	/// </summary>
	public void ShowMenu(bool bShow, bool bPause)
	{
		Show(m_objMenu, bShow);
		Time.timeScale = bPause ? 0 : 1;
	}

	/// <summary>
	/// Names the loser: index 1 ("character") is player 1, index 0 ("character2") player 2.
	/// </summary>
	public void ShowGameOver(bool bShow, int iLoser)
	{
		Show(m_objGameOver, bShow);
		if (bShow == false)
			return;

		if (m_txtLoser)
			m_txtLoser.text = string.Format("PLAYER {0} LOSE", 2 - iLoser);

		if (ReplayKit.isRecording)
			ReplayKit.StopRecording();
	}

	public void Win(bool bWin)
	{
		Show(m_objWin, bWin);
		Show(m_objLose, !bWin);
	}

	public void ShowAd()
	{
		Advertisement.Show();
	}

	public void OnRecordingStart()
	{
		ReplayKit.StartRecording();
	}

	void Show(GameObject obj, bool bShow)
	{
		if (obj)
			obj.SetActive(bShow);
	}
}
