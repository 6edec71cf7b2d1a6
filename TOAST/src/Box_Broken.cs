using UnityEngine;

/// <summary>
/// Holds no behaviour; shattering is done by BallCollision when struck.
/// </summary>
public class Box_Broken : MonoBehaviour 
{

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	}
}
