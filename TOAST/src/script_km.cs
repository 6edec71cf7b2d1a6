/*
 * Shows an integer as digit sprites: unused image slots are hidden, and digits are written right
 * to left so slot 0 holds the ones digit.
 */
using UnityEngine;
using UnityEngine.UI;

public class script_km : MonoBehaviour {
	public Sprite[] m_num;
	public GameObject[] gobj;

	void Start () {
	}

	public void SetNumber(int iNum)
	{
		string str = iNum.ToString();

		for (int i = str.Length; i < gobj.Length; i++)
		{
			gobj[i].GetComponent<Image>().enabled = false;
		}

		for (int i = 0; i < str.Length; i++)
		{
			gobj[i].GetComponent<Image>().enabled = true;
			int j = IntParseFast (str [i]);
			// For 42, i = 0 puts m_num[4] in slot 1 and i = 1 puts m_num[2] in slot 0.
			gobj [str.Length - i - 1].GetComponent<Image> ().sprite = m_num [j];
		}
	}

	public static int IntParseFast(char value)
	{
		int result = 0;
		result = result * 10 + (value - '0');
		return result;
	}
}
