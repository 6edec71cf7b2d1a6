using UnityEngine;
using System.Collections;

/// <summary>
/// Shakes the camera it sits on for a moment. It undoes only its own offset, per axis: an axis
/// another script set since the last shake step (BallCollision sets x every frame) is kept.
/// </summary>
public class ShakeScript : MonoBehaviour
{
	public float m_fDuration = 0.3f;
	public float m_fAmount = 0.2f;
	private Vector3 m_vOffset = Vector3.zero;
	private Vector3 m_vLast;

	public void DoShake()
	{
		StopCoroutine("Shake");
		StartCoroutine("Shake");
	}

	IEnumerator Shake()
	{
		for (float fTime = 0; fTime < m_fDuration; fTime += Time.deltaTime)
		{
			Move(new Vector3(Random.Range(-m_fAmount, m_fAmount), Random.Range(-m_fAmount, m_fAmount), 0));
			yield return null;
		}
		Move(Vector3.zero);
	}

	void Move(Vector3 vOffset)
	{
		Vector3 vPos = transform.position;
		Vector3 vBase = vPos - m_vOffset;
		if (vPos.x != m_vLast.x)
			vBase.x = vPos.x;
		if (vPos.y != m_vLast.y)
			vBase.y = vPos.y;
		if (vPos.z != m_vLast.z)
			vBase.z = vPos.z;

		m_vOffset = vOffset;
		m_vLast = vBase + vOffset;
		transform.position = m_vLast;
	}
}
