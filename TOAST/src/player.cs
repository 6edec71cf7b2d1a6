/*
 * Drives one ragdoll fighter in a ball-throwing duel by posing hinged Rigidbody2D limbs and timing
 * throw, catch and hit reactions with chained coroutines, while FixedUpdate applies the one-shot
 * impulses those coroutines queue through flags. m_iStat is a small state machine read by
 * ClickAct: 1 throws, 0 runs the catch motion, 10 poses, 20 stands up and readies, 50 slows a
 * slide, and 1000 ends the game. In mode 3 each of those branches also sends a code from 100 to
 * 105, which Act maps back onto the same actions. m_iIndex equal to 1 or not picks mirrored angles
 * and force signs. m_bBonePartsConnect records the parts BrokenBone has detached, so freezing and
 * smoke placement skip limbs hanging off a broken joint.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class player : MonoBehaviour
{
	/// <summary>
	/// One-shot request set by ClickAct, Act and CheckLand and consumed by FixedUpdate, which cuts
	/// horizontal body speed by 30 toward zero.
	/// </summary>
	bool m_bReduce = false;
	/// <summary>
	/// Read by ClickAct; -1 makes a press run no branch, so input is ignored while an animation or
	/// flight is in progress.
	/// </summary>
	int m_iStat = -1;

	public int m_iIndex;
	public bool m_bAttackBall = false;
	private bool m_bHitFly = false;
	private bool m_bThrowBall = false;
	private bool m_bCatch = false;
	public Transform[] m_bone;
	/// <summary>
	/// One flag per BONE value, true until BrokenBone disables that part's hinge; SetBoneFreez and
	/// IsEnableParts read it.
	/// </summary>
	private bool[] m_bBonePartsConnect = new bool[16];
	public bool m_bAttack = false;
	private GameObject m_ball;
	public Sprite[] m_sprBtnImage = new Sprite[3];
	public bool m_bCatchEnable = false;
	/// <summary>
	/// Blocks a repeated catch motion until CatchMotionEnd clears it 1.3 s after it started, or
	/// until ClickPose resets it.
	/// </summary>
	private bool m_bCatchEnableButton = false;

	public GameObject m_Enemy;
	public Transform m_Arrow;
	public Transform m_smog;
	/// <summary>
	/// Light hits taken; BrokenBone pushes it to 5 or above on a fatal break, and CheckLand treats
	/// 4 or more as out.
	/// </summary>
	public int m_iHitCount;
	private bool m_bGameOver = false;
	public TextMesh m_nickName;
	public Image m_btnSprite;
	public main_script m_MainScript;
	public bool m_bLive;
	public bool m_bCatchBall;
	/// <summary>
	/// Mode 3 auto-press started at the end of CatchEnd; ClickAct stops it so a manual press and
	/// the timer do not both act.
	/// </summary>
	private Coroutine m_TimeOutCoroutin;
	private GameObject effect;

	/// <summary>
	/// Makes ClickAct call OnRecordingStart only on the first throw.
	/// </summary>
	public bool m_bGameStart = false;

	void Start()
	{
		m_MainScript = GameObject.FindWithTag("main").GetComponent<main_script>();
		effect = Instantiate(Resources.Load("prefab/hit")) as GameObject;
		effect.SetActive(false);
		m_bLive = true;
		m_bCatchBall = false;

		// Every part starts attached; BrokenBone later clears entries.
		for (int i=0 ; i < 16 ; i++)
		{
			m_bBonePartsConnect[ i ] = true;
		}

		m_ball = GameObject.FindWithTag("ball");

		// Index 0 starts in the catch pose (state 0); the other index stands ready to throw (state
		// 1).
		if (m_iIndex == 0)
		{
			ClickPose();
			m_Enemy = GameObject.Find("character");
		}
		else
		{
			m_Enemy = GameObject.Find("character2");
			ClickStand();
		}

		for (int i = 0; i < 3; i ++)
		{
			// For example i = 0 loads ui/ui001 into slot 0; slot 1 shows in the catch pose and
			// slot 2 after a hit.
			m_sprBtnImage[i] = Resources.Load<Sprite>(string.Format("ui/ui00{0}", i + 1));
		}

		if (m_iIndex == 1)
		{
			m_btnSprite.sprite = m_sprBtnImage[0];
		}
		else
		{
			m_btnSprite.sprite = m_sprBtnImage[1];
		}
	}
	public void SetNickName(string strNick)
	{
		m_nickName.text = strNick;
	}

	public void ShowName(bool bShow)
	{
		m_nickName.gameObject.SetActive(bShow);
	}

	void LateUpdate()
	{
		// Runs after physics has moved the body, so the arrow and, in mode 3, the name tag track
		// its x while keeping their own y.
		float fPosX = m_bone[ (int)BONE.BODY ].transform.position.x;
		m_Arrow.position = new Vector3(fPosX, m_Arrow.position.y);

		if (GameMode.iMode == 3)
		{
			m_nickName.transform.position = new Vector3(fPosX, m_nickName.transform.position.y);
		}
	}
	
	void FixedUpdate()
	{
		// The branches are exclusive, so if two flags are set in one step only the first is
		// applied and the others wait for the next physics step.
		if (m_bCatch) // 캐치 볼
		{
			m_bCatch = false;

			int iRand = Random.Range(0, 1000);
			// The int overload gives 0 to 49; with ball velocity 10 and fRange 20 the horizontal
			// push is (250 + 20) * 10 = 2700, plus 0 to 999 upward.
			float fRange = Random.Range(0, 50);
			float fBallVelo = m_ball.GetComponent<BallCollision>().GetBallVelocity();

			if (m_iIndex == 1) // 좌
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2((250 + fRange) * fBallVelo, iRand));
			}
			else // 우
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2((250 + fRange) * -fBallVelo, iRand));
			}
		}
		else if (m_bThrowBall) // 볼 던지기
		{
			m_bThrowBall = false;
			float fRand;
			// Throw recoil: 2000 toward -x for index 1 and +x otherwise, with 0 to 1000 upward.
			fRand = Random.Range(0f, 1000f);

			if (m_iIndex == 1) // 좌
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2(-2000, fRand));
			}
			else // 우
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2(2000, fRand));
			}
		}
		else if (m_bHitFly) // 날리기
		{
			m_bHitFly = false;
			float fBallVelo = m_ball.GetComponent<BallCollision>().GetBallVelocity();

			Debug.Log(" vx = " + fBallVelo);

			// Ball velocity beyond 100 counts half: 200 becomes 150, giving 52500 horizontal force
			// capped to 50000 and 15000 vertical, exactly at its cap.
			if (fBallVelo > 100)
			{
				float fLeftBallVelo = fBallVelo - 100;
				fLeftBallVelo = 100 + (fLeftBallVelo * 0.5f);
				fBallVelo = fLeftBallVelo;
			}

			float fForce = fBallVelo*350;
			float fRand = fBallVelo*100;

			if (fForce > 50000)
				fForce = 50000;

			if (fRand > 15000)
				fRand = 15000;

			if (m_iIndex == 1) // 좌
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2(fForce, fRand));
			}
			else // 우
			{
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().AddForce(new Vector2(-fForce, fRand));
			}
		}

		// Speed is reduced toward zero and clamped there: for index 1, v.x 45 becomes 15 and 20
		// becomes 0; any result past zero, including a body already moving the other way, is set
		// to 0.
		if (m_bReduce)
		{
			m_bReduce = false;

			Vector2 v = m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().velocity;
			Debug.Log(" v ============="+v);
			float fReduceLeftForce = 30;
			float fReduceRightForce = 30;

			if (m_iIndex == 1)
			{
				float fForce = v.x- fReduceLeftForce;
				if (fForce <= 0.0f)
					fForce = 0;
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().velocity = new Vector2(fForce, v.y);
			}
			else
			{
				float fForce = v.x + fReduceRightForce;
				if (fForce >= 0.0f)
					fForce = 0;
				m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().velocity = new Vector2(fForce , v.y);
			}
		}
	}

	/// <summary>
	/// Opens a 0.3 s catch window with the left arm raised; starting the coroutine by name lets
	/// ClickCatch stop it with StopCoroutine("CatchMotionEnd").
	/// </summary>
	public void ClickCatchMotion() // 적이 친 공이 붙어있을 때 잡기모션
	{
		if (m_bCatchEnableButton == false)
		{
			m_bCatchEnableButton = true;
			m_bCatchEnable = true;

			if (m_iIndex == 1)
			{
				SetBone((int)BONE.UPPER_ARM_L, true, 270);
				SetBone((int)BONE.ARM_L, true, 270);
				SetBone((int)BONE.HAND_L, true, 240);
			}
			else
			{
				SetBone((int)BONE.UPPER_ARM_L, true, 90);
				SetBone((int)BONE.ARM_L, true, 90);
				SetBone((int)BONE.HAND_L, true, 117);
			}
			StartCoroutine("CatchMotionEnd");
		}	
	}

	/// <summary>
	/// If ClickCatch stops this early, m_bCatchEnableButton stays true until ClickPose clears it.
	/// </summary>
	IEnumerator CatchMotionEnd()
	{
		yield return new WaitForSeconds(0.3f);
		m_bCatchEnable = false;
		// freeze해제
		SetBoneFreez((int)BONE.UPPER_ARM_L, false);
		SetBoneFreez((int)BONE.ARM_L, false);

		SetBoneFreez((int)BONE.HAND_L, false);

		yield return new WaitForSeconds(1f);
		m_bCatchEnableButton = false;
	}

	/// <summary>
	/// Catch-ready pose: state 0 makes the next press run the catch motion, and the catch flags are
	/// cleared in case CatchMotionEnd was stopped before resetting them.
	/// </summary>
	public void ClickPose()
	{
		m_bCatchBall = false;
		ShowSmog(false);
		m_iStat = 0;
		m_bCatchEnableButton = false;
		m_bCatchEnable = false;

		SetBoneAngle((int)BONE.HEAD, 0); // 00)머리
		if (m_iIndex == 1) // 좌
		{
			SetBone((int)BONE.UPPER_REG_L, true, 252);
			SetBone((int)BONE.REG_L, true, 0);
			SetBone((int)BONE.UPPER_REG_R, true, 0);
			SetBone((int)BONE.REG_R, true, 90);
		}else
		{
			SetBone((int)BONE.UPPER_REG_L, true, 104);
			SetBone((int)BONE.REG_L, true, 0);
			SetBone((int)BONE.UPPER_REG_R, true, 0);
			SetBone((int)BONE.REG_R, true, 272);
		}
		SetBoneFreez((int)BONE.UPPER_ARM_L, false);
		SetBoneFreez((int)BONE.ARM_L, false);

		SetBone((int)BONE.BODY, true, 0); // 00)몸
		SetBoneAngle((int)BONE.NECK, 0);

		m_btnSprite.sprite = m_sprBtnImage[1];
	}

	/// <summary>
	/// With iType 1 presses are ignored and ClickReady runs itself after 1.2 s; otherwise state 1
	/// waits for a press to throw.
	/// </summary>
	public void ClickStand(int iType = 0)
	{
		if (iType ==  1)
		{
			m_iStat = -1; 
			StartCoroutine( StartClickReady());
			ShowSmog(false);
		}
		else
		{
			m_iStat = 1;
		}

		SetBone((int)BONE.UPPER_REG_L, true, -10);
		SetBone((int)BONE.REG_L, true, -10);
		SetBone((int)BONE.UPPER_REG_R, true, 10);
		SetBone((int)BONE.REG_R, true, 10);
		SetBone((int)BONE.BODY, true, 0); // 00)몸
		SetBone( (int)BONE.UPPER_ARM_R, false, 275 );
		SetBone( (int)BONE.ARM_R, false, 322 );
		SetBoneFreez((int)BONE.UPPER_ARM_L, false);
		SetBoneFreez((int)BONE.ARM_L, false);
	}

	IEnumerator StartClickReady()
	{
		yield return new WaitForSeconds(1.2f);
		ClickReady();
	}

	/// <summary>
	/// Stops the open catch window, shows smoke, frees the body and locks ARM_L, then queues the
	/// backward push that FixedUpdate applies from the ball's velocity.
	/// </summary>
	public void ClickCatch()
	{
		StopCoroutine("CatchMotionEnd");
		PlaySnd( (int)SND.catchball );

		ShowSmog(true);

		SetBone((int)BONE.BODY, true, 0); 

		SetBoneFreez((int)BONE.BODY, false);

		SetBoneFreez((int)BONE.UPPER_ARM_L, false);
		SetBoneFreez((int)BONE.ARM_L, true);
		if (m_iIndex == 1)
		{
			SetBoneFreez((int)BONE.REG_R, false);
		}
		else
		{
			SetBone((int)BONE.REG_R, false, 0);
		}
		StartCoroutine(CatchEnd());
		m_bCatch = true;
	}

	IEnumerator CatchEnd()
	{
		// 0 makes the whole body collapse; 1 plays an arm-hugging pose before releasing.
		int iRand = Random.Range(0, 2); // 몸이 뒤로 자빠지느냐.

		if ( iRand == 0)
		{
			// Covers BODY through SHOES_R (0 to 13); NECK and HIP keep their constraints and
			// angles.
			for (int iBone = 0; iBone < (int)BONE.NECK; iBone++)
			{
				m_bone[iBone].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
				SetBoneAngle(iBone, 0);
			}

			yield return new WaitForSeconds(0.2f);

			PlaySnd( (int)SND.bone );

			yield return new WaitForSeconds(1f);

			// The int overload excludes the upper bound, so the + 1 includes v_catch_11.
			int iSndNr = UnityEngine.Random.Range((int)SND.v_catch_1, (int)SND.v_catch_11 + 1);
			PlaySnd( iSndNr );

			yield return new WaitForSeconds(1f);
		}
		else
		{

			if (m_iIndex == 1)
			{
				SetBone((int)BONE.UPPER_ARM_L, true, 230);
				SetBone((int)BONE.ARM_L, true, 171);
			}
			else
			{
				SetBone((int)BONE.UPPER_ARM_L, true, 162);
				SetBone((int)BONE.ARM_L, true, 162);
				SetBone((int)BONE.HAND_L, true, 162);
			}
			yield return new WaitForSeconds(0.2f);

			PlaySnd( (int)SND.bone );

			SetBoneFreez((int)BONE.UPPER_ARM_L, false);
			SetBoneFreez((int)BONE.ARM_L, false);
			SetBoneFreez((int)BONE.HAND_L, false);

			yield return new WaitForSeconds(1f);

			int iSndNr = Random.Range( (int)SND.v_catch_1, (int)SND.v_catch_11 + 1);
			PlaySnd( iSndNr );

			for (int iBone = 0; iBone < (int)BONE.NECK; iBone++)
			{
				m_bone[iBone].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
				if (m_iIndex == 1)
				{
					if (iBone == (int)BONE.UPPER_REG_L || iBone == (int)BONE.REG_L)
					{
						SetBoneAngle(iBone, 0);
					}
				}
			}

			yield return new WaitForSeconds(0.5f);
		}

	
		m_btnSprite.sprite = m_sprBtnImage[0];
		// Both branches end in state 20, so the next press stands up and readies a throw.
		m_iStat = 20; 
		// Mode 3 presses automatically after 15 s; mode 1 index 0 presses after |vx| / 100
		// seconds, so vx of -250 waits 2.5 s.
		if (GameMode.iMode == 3)
		{
			m_TimeOutCoroutin = StartCoroutine( CheckClickTimeout( 15.0f ) );
		}
		else if (GameMode.iMode ==  1 && m_iIndex == 0)
		{
			float force = Mathf.Abs(m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().velocity.x);
			yield return new WaitForSeconds(force / 100f);
			ClickAct();
		}
	}

	/// <summary>
	/// m_bAttack stays true until Vibration finishes, about 3.3 s later, after the chain Ready,
	/// ThrowBall and Vibration.
	/// </summary>
	public void ClickReady()
	{
		m_bAttack = true;
		SetBone((int)BONE.UPPER_ARM_R, true, 183); 
		SetBone((int)BONE.ARM_R, true, 183); 
		SetBone((int)BONE.HAND_R, true, 183);  
		StartCoroutine(Ready());

	}

	IEnumerator Ready()
	{
		yield return new WaitForSeconds(0.1f); 
		// At 0.1 s the ball is attached to the right hand; at 0.3 s the arm is locked and at 0.7 s
		// the wind-up pose is set.
		m_ball.GetComponent<BallCollision>().ReadyBallWithHand(m_bone[(int)BONE.HAND_R]);

		PlaySnd( (int)SND.handball );

		yield return new WaitForSeconds(0.2f); 
		SetBoneFreez((int)BONE.UPPER_ARM_R, true);
		SetBoneFreez((int)BONE.ARM_R, true);
		SetBoneFreez((int)BONE.HAND_R, true); 
		yield return new WaitForSeconds(0.4f);

		if (m_iIndex == 1)
		{
			SetBone((int)BONE.BODY, true, -31); 
			SetBone((int)BONE.UPPER_REG_L, true, 224); 
			SetBone((int)BONE.UPPER_REG_R, true, 10);  
			SetBone((int)BONE.REG_R, true, 10);
			SetBone((int)BONE.UPPER_ARM_R, true, 100); 
			SetBone((int)BONE.NECK, false, 0); 
			SetBone((int)BONE.SHOES_R, false, 0);
			SetBone((int)BONE.HEAD, true, 20);
			SetBone( (int)BONE.SHOES_L, true, 0 );

		}
		else
		{
			SetBone((int)BONE.BODY, true, 21); 
			SetBone((int)BONE.UPPER_REG_L, true, 110); 
			SetBone((int)BONE.UPPER_REG_R, true, 7);  
			SetBone((int)BONE.REG_R, true, 0);
			SetBone((int)BONE.UPPER_ARM_R, true, 292); 
			SetBone((int)BONE.NECK, false, 25); 
			SetBone((int)BONE.SHOES_R, false, 0);
			SetBone((int)BONE.HEAD, true, 43);
			SetBone( (int)BONE.SHOES_L, true, 0 );
		}

		StartCoroutine(ThrowBall());
	}

	IEnumerator ThrowBall()
	{
		yield return new WaitForSeconds(0.2f); 
		if (m_iIndex == 1)
		{
			SetBone((int)BONE.BODY, true, 52); 
			SetBone((int)BONE.UPPER_REG_L, true, 349); 
			SetBone((int)BONE.REG_L, true, 349);
			SetBone((int)BONE.UPPER_REG_R, true, 101); 
			SetBone((int)BONE.REG_R, true, 153); 
			SetBone( (int)BONE.UPPER_ARM_R, true, 275 );
			SetBone( (int)BONE.ARM_R, true, 322 );
		}
		else
		{
			SetBone((int)BONE.BODY, true, 316); 
			SetBone((int)BONE.UPPER_REG_L, true, 52); 
			SetBone((int)BONE.REG_L, true, 0);
			SetBone((int)BONE.UPPER_REG_R, true, 275); 
			SetBone((int)BONE.REG_R, true, 200); 

			SetBone((int)BONE.UPPER_ARM_R, true, 83);
			SetBone((int)BONE.ARM_R, true, 89);
			SetBone((int)BONE.HAND_R, true, 96);

			SetBone((int)BONE.NECK, false, 0); 
			SetBone((int)BONE.SHOES_R, false, 0);
			SetBone((int)BONE.HEAD, true, 0);
			SetBone( (int)BONE.SHOES_L, true, 0 );
		}
		// Overrides the HEAD freeze just set for the non-1 index, so the head is left free for
		// both.
		SetBone((int)BONE.HEAD, false, 0);

		StartCoroutine(Vibration());
	}

	IEnumerator Vibration()
	{
		PlaySnd( (int)SND.bone );

		// The ball starts flying first; the 0.2 s FreezeAll and 0.1 s release of hand and body
		// give the throw a jolt.
		m_ball.GetComponent<BallCollision>().StartFlyingBall( m_iIndex );
		yield return new WaitForSeconds(0.2f); 

		m_bone[(int)BONE.HAND_R].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezeAll;
		m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezeAll;

		yield return new WaitForSeconds(0.1f); 
		m_bone[(int)BONE.HAND_R].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
		m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
		SetBoneFreez((int)BONE.SHOES_L, false);
		if (m_iIndex == 1)
		{
			SetBone((int)BONE.BODY, false, 52);
		}
		else
		{
			SetBone((int)BONE.HEAD, false, -10);
			SetBoneFreez((int)BONE.BODY, false);
		}

		// HIP is excluded; NECK is included here, unlike the CatchEnd loops.
		for (int iBone = 0; iBone < (int)BONE.HIP; iBone++)
		{
			m_bone[iBone].GetComponent<Rigidbody2D>().freezeRotation = false;
		}

		// Detaches the ball from the hand: hinge off, vertical position fixed, collider solid,
		// parented under BallAttack.
		m_ball.GetComponent<HingeJoint2D>().enabled = false;
		m_ball.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezePositionY;
		m_ball.GetComponent<CircleCollider2D>().isTrigger = false;
		m_ball.transform.SetParent(GameObject.Find("BallAttack").transform);
		
		PlaySnd( (int)SND.throwball );

		yield return new WaitForSeconds(0.1f);
		m_ball.GetComponent<BallCollision>().m_FlyBall = true;
		// Queues the throw recoil 0.1 s after release.
		m_bThrowBall = true;

		yield return new WaitForSeconds(0.2f);

		int iSndNr =  Random.Range( (int)SND.v_throw_1, (int)SND.v_throw_12 + 1);
		PlaySnd( iSndNr );

		yield return new WaitForSeconds(1.8f); 

		// After about 2.1 s more the thrower returns to the catch pose, so throwing and catching
		// alternate.
		m_bAttack = false;
		ClickPose();
	}

	/// <summary>
	/// Skips detached parts; for the lower leg and shoe it also skips when a part above in the same
	/// leg is detached, so a dangling piece is not rotation-locked; the arms get no such chain
	/// check.
	/// </summary>
	void SetBoneFreez(int iType, bool bFreez)
	{
		if (m_bBonePartsConnect[iType])
		{
			if (iType == (int)BONE.SHOES_L)
			{
				if (m_bBonePartsConnect[ (int)BONE.UPPER_REG_L ] == false ||
				    m_bBonePartsConnect[ (int)BONE.REG_L] == false )
				{
					return;
				}
			}
			else if (iType == (int)BONE.REG_L)
			{
				if (m_bBonePartsConnect[ (int)BONE.UPPER_REG_L] == false)
				{
					return;
				}
			}
			else if (iType == (int)BONE.SHOES_R)
			{
				if (m_bBonePartsConnect [ (int)BONE.UPPER_REG_R ] == false ||
				    m_bBonePartsConnect [ (int)BONE.REG_R ] == false)
				{
					return;
				}
			}
			else if (iType == (int)BONE.REG_R)
			{
				if (m_bBonePartsConnect[ (int)BONE.UPPER_REG_R ] == false)
				{
					return;
				}
			}
			m_bone[iType].GetComponent<Rigidbody2D>().freezeRotation = bFreez;
		}
	}

	void SetBoneAngle(int iType, float angle)
	{
		// Sets the local angle directly rather than through physics, so the pose snaps in one
		// frame.
		m_bone[iType].localRotation = Quaternion.Euler(0, 0, angle);
	}
	void SetBone(int iType, bool bFreez, float angle)
	{
		// Freeze is applied before the angle; if SetBoneFreez skips a part, the angle is still
		// set.
		SetBoneFreez(iType, bFreez);
		SetBoneAngle(iType, angle);
	}

	IEnumerator MovingBone(int iType, float angle)
	{
		bool bOK = true;

		do 
		{
			float fAngle = Mathf.Lerp(m_bone[iType].localRotation.z, angle, 0.1f);
			m_bone[iType].localRotation = Quaternion.Euler(0, 0, fAngle);

			if (fAngle == angle)
			{
				break;
			}

			yield return null;
		} while (bOK);
	}

	public void ClickReplay()
	{
		Application.LoadLevel(0);
		// Time.timeScale is static and survives scene loads, so it is restored here.
		Time.timeScale = 1;
		m_MainScript.ShowMenu( false, false );

	}

	/// <summary>
	/// State goes to 1 through ClickStand and then to -1, so presses are ignored until CheckLand
	/// sets a new state.
	/// </summary>
	public void ClickHitFly()
	{
		Debug.Log("GameMode.iMode="+GameMode.iMode);
		PlaySnd( (int)SND.hit2 );

		m_btnSprite.sprite = m_sprBtnImage[2];
		ClickStand();
		m_iStat = -1;

		// Frees BODY through REG_R (0 to 9) so the launch from m_bHitFly can bend the body; hands,
		// shoes, NECK and HIP keep their freeze state.
		for (int i = 0; i < (int)BONE.HAND_L; i++)
		{
			m_bone[i].GetComponent<Rigidbody2D>().freezeRotation = false;
		}
		m_bHitFly = true;
		ShowSmog(true);

		GameObject.Find("Main Camera").GetComponent<ShakeScript>().DoShake();
		StartCoroutine(BrokenBone());
	}

	IEnumerator BrokenBone()
	{
		Instantiate( Resources.Load("prefab/hit"), m_bone[ (int)BONE.BODY ].transform.position, m_bone[ (int)BONE.BODY ].transform.rotation);

		yield return new WaitForSeconds(0.1f);
		// Groups of three: 0–2 left leg, 3–5 right leg, 6–8 left arm, 9 head, 10–12 right arm.
		int[] iBreakParts = new int[] 
			{(int)BONE.UPPER_REG_L , (int)BONE.REG_L, (int)BONE.SHOES_L,
				(int)BONE.UPPER_REG_R , (int)BONE.REG_R, (int)BONE.SHOES_R,
				(int)BONE.UPPER_ARM_L, (int)BONE.ARM_L, (int)BONE.HAND_L,
				(int)BONE.HEAD, (int)BONE.UPPER_ARM_R, (int)BONE.ARM_R,
				(int)BONE.HAND_R };
		int r = 0;
		// Modes 2 and 3 break 1 to 3 parts; iPart 2 gives r 6 to 8, a left-arm part, while iPart 3
		// gives r 9 to 11, the head or a right-arm part.
		if (GameMode.iMode == 2 || GameMode.iMode==3)
		{
			int iNum = Random.Range(1, 4);
			for (int i = 0; i < iNum; i++)
			{
				int iPart = Random.Range(0, 4);
				r = Random.Range(iPart*3, 3 + iPart*3);

				HingeJoint2D hinge5 = m_bone[iBreakParts[r]].GetComponent<HingeJoint2D>();
				if (hinge5)
				{
					hinge5.enabled = false;
				}
				Debug.Log("BrokenBone = " + iBreakParts[r]);
				m_bBonePartsConnect [iBreakParts[r]] = false;
			}

			// One in five chance the head also comes off; these modes always end the game on the
			// first hit.
			if (Random.Range(0, 5) == 0)
			{
				HingeJoint2D hinge5 = m_bone[iBreakParts[9]].GetComponent<HingeJoint2D>();
				if (hinge5)
				{
					hinge5.enabled = false;
				}
				m_bBonePartsConnect [iBreakParts[9]] = false;
			}


			m_iHitCount = 5;
			m_bGameOver = true;
			yield return new WaitForSeconds(1f);

			int iSnd = Random.Range( (int)SND.v_hit_1, (int)SND.v_hit_4 + 1);
			PlaySnd(iSnd);

			yield return new WaitForSeconds(2f);

			m_iStat = 50;
			StartCoroutine( CheckLand() );

		}
		else // 툭 치고
		{
			// 부셔지는 파츠 처리
			if (m_iHitCount == 0)
			{
				r = Random.Range(0, 3);
			}
			else if (m_iHitCount == 1)
			{
				r = Random.Range(3, 9);
			} 
			else if (m_iHitCount >= 2)
			{
				// Later hits take a left-arm part while the whole left arm is attached, otherwise
				// the head; from the fifth hit on it is always the head.
				bool bLeftArmLive = false;
				if( m_bBonePartsConnect [ iBreakParts[6] ]  &&
				    m_bBonePartsConnect [ iBreakParts[7] ] &&
				    m_bBonePartsConnect [ iBreakParts[8] ])
				{
					bLeftArmLive = true;
				}

				if (bLeftArmLive)
				{
					r = Random.Range(6, 9);
				}
				else
				{
					r = 9;
				}

				if (m_iHitCount >= 4)
				{
					r = 9;
				}
			}

			if (r == 9)
			{
				m_bGameOver = true;
			}
			
			HingeJoint2D hinge = m_bone[iBreakParts[r]].GetComponent<HingeJoint2D>();
			if (hinge)
			{
				hinge.enabled = false;
			}
			Debug.Log("BrokenBone = " + iBreakParts[r]);

			m_bBonePartsConnect [iBreakParts[r]] = false;

			// 파츠 연쇄 부셔짐
			int r2 = 0;
			// From the second hit on there is a one-in-five chance of a second break, which is
			// certain when the head broke; a head break also takes a right-arm part (10 to 12).
			if( m_iHitCount > 0)
			{
				if (Random.Range(0, 5) == 0 || r == 9)
				{
					if (r == 9)
					{
						r2 = Random.Range(10, 13);

						HingeJoint2D hinge2 = m_bone[iBreakParts[r2]].GetComponent<HingeJoint2D>();
						if (hinge2)
						{
							hinge2.enabled = false;
						}
						m_bBonePartsConnect[ iBreakParts[r2] ] = false;
					}
					else
					{
						if (m_iHitCount == 1)
						{
							r2 = Random.Range(0, 6);
						}
						else if (m_iHitCount > 1)
						{
							r2 = Random.Range(0, 9);
						}

						HingeJoint2D hinge2 = m_bone[iBreakParts[r2]].GetComponent<HingeJoint2D>();
						if (hinge2)
						{
							hinge2.enabled = false;
						}
						m_bBonePartsConnect[ iBreakParts[r2] ] = false;
					}
				}
			}

			if (r == 9 || r2 == 9)
			{
				m_iHitCount = 5;
				m_bGameOver = true;
			}
			else if(m_iHitCount >= 2)
			{
				HingeJoint2D hinge5 = m_bone[iBreakParts[9]].GetComponent<HingeJoint2D>();
				if (hinge5)
				{
					hinge5.enabled = false;
				}
				m_bBonePartsConnect [iBreakParts[9]] = false;

				m_iHitCount = 5;
				m_bGameOver = true;
			}

			PlaySnd( (int)SND.bone );

			yield return new WaitForSeconds(3f);
			// After 3 s the count grows, turning a forced 5 into 6.
			m_iHitCount++;
			m_iStat = 50;
			StartCoroutine( CheckLand() );
		}
	}

	/// <summary>
	/// Polls every 0.1 s; once |vx| drops below 30 it either ends the game or offers the stand-up
	/// button, stopping after one decision.
	/// </summary>
	IEnumerator CheckLand()
	{
		bool bOK = true;

		do 
		{
			yield return new WaitForSeconds(0.1f);
			Debug.Log("  m_bone[ (int)BONE.BODY ].="+m_bone[ (int)BONE.BODY ].GetComponent<Rigidbody2D>().velocity);
			// Mode 1 index 0 slows the slide on every poll.
			if (GameMode.iMode == 1 && m_iIndex == 0)
			{
				m_bReduce = true;
			}

			if (Mathf.Abs(m_bone[ (int)BONE.BODY ].GetComponent<Rigidbody2D>().velocity.x) < 30)
			{
				if (m_iHitCount >= 4 || m_bGameOver == true) // 판 탈락
				{
					m_iStat = 1000; // Out
					// State 1000 makes ClickAct show game over immediately.
					ClickAct();
				}
				else // 판 정하기
				{
					m_iStat = 20;
					m_btnSprite.sprite = m_sprBtnImage[0];
					if (GameMode.iMode == 1 && m_iIndex == 0)
					{
						ClickAct();
					}
				}
				bOK = false;
			}
		} while (bOK);
	}

	public void FlyBall()
	{
	}

	public void ClickFlyBall()
	{
		m_bAttackBall = true;
	}

	public void ClickAction()
	{
	}

	public Rigidbody2D GetHandLeftRigibody()
	{
		return m_bone[(int)BONE.HAND_L].GetComponent<Rigidbody2D>();
	}

	/// <summary>
	/// Smoke is re-parented to the lowest attached leg part and centred on it, even when hidden.
	/// </summary>
	public void ShowSmog( bool bShow )
	{
		m_smog.gameObject.SetActive( bShow );
		int iPartID = IsEnableParts();
		if (iPartID > -1)
		{
			m_smog.SetParent(m_bone[ iPartID ].transform);
			m_smog.transform.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// Walks the left leg down while attached and returns SHOES_L if it is whole; otherwise the
	/// right leg overrides when UPPER_REG_R is attached; HIP if neither upper leg is. For example,
	/// with REG_L broken and the right leg whole, it returns SHOES_R.
	/// </summary>
	public int IsEnableParts()
	{
		int[] iLegParts = new int[] {(int)BONE.UPPER_REG_L , (int)BONE.REG_L , (int)BONE.SHOES_L ,
			(int)BONE.UPPER_REG_R , (int)BONE.REG_R ,(int)BONE.SHOES_R , (int)BONE.HIP };

		int iReturn = iLegParts[6];
		if (m_bBonePartsConnect[ iLegParts[0]])
		{
			iReturn = iLegParts[0];
			if (m_bBonePartsConnect[ iLegParts[1] ])
			{
				iReturn = iLegParts[1];
				if (m_bBonePartsConnect[ iLegParts[2] ])
				{
					iReturn = iLegParts[2];
					return iReturn;
				}
			}
		}
		if (m_bBonePartsConnect[ iLegParts[3] ])
		{
			iReturn = iLegParts[3];
			if (m_bBonePartsConnect[ iLegParts[4] ])
			{
				iReturn = iLegParts[4];
				if (m_bBonePartsConnect[ iLegParts[5] ])
				{
					iReturn = iLegParts[5];
				}
			}
		}
		return iReturn;
	}

	public void ClickAct()
	{
		PlaySnd( (int)SND.btn_click );

		// The timer itself also calls this method, stopping its own coroutine.
		if (GameMode.iMode == 3)
		{
			if (m_TimeOutCoroutin != null)
			StopCoroutine( m_TimeOutCoroutin );
		}

		Debug.Log(" m_iIndex="+m_iIndex+" m_istat="+m_iStat);
		if (m_iStat == 1)
		{
			if (m_bGameStart == false)
			{
				m_bGameStart = true;
				m_MainScript.OnRecordingStart();
			}
			m_iStat = -1;
			ClickReady();
			MultiSend(100);
		}
		else if (m_iStat == 0)
		{
			ClickCatchMotion();
			MultiSend(101);
		}
		else if (m_iStat == 10)
		{
			ClickPose();
			MultiSend(102);
		}
		else if (m_iStat == 20)
		{
			m_iStat = -1;
			ClickStand(1);
			MultiSend(103);
		}
		else if (m_iStat == 50)
		{
			m_bReduce = true;
			MultiSend(104);
		}else if (m_iStat == 1000)
		{
			MultiSend(105);
			m_iStat = -1;
			// The death effect is parented to the neck so it follows the falling body, with the
			// body's rotation.
			GameObject effect2 = (Instantiate(Resources.Load("prefab/death"), m_bone[ (int)BONE.NECK].transform.position, m_bone[ (int)BONE.BODY ].transform.rotation) as GameObject);
			effect2.transform.SetParent(m_bone[ (int)BONE.NECK ].transform);
			m_MainScript.ShowGameOver(true, m_iIndex);
			m_MainScript.ShowAd();
		}
	}

	public void MultiSend(int iType)
	{
		if (GameMode.iMode == 3)
		{
			// Only mode 3 sends, passing the code with this player's index.
			GameObject.FindWithTag("mynetworkmgr").GetComponent<netmgr>().SendMsg(iType, m_iIndex );
		}
	}

	public void Multi( int iIndex )
	{
		// Hides the button only when iIndex equals this player's index.
		if (m_iIndex == iIndex )
		{
			m_btnSprite.enabled = false;
		}
	}
	/// <summary>
	/// Mirrors ClickAct for codes 100 to 105 without checking m_iStat, playing the click, stopping
	/// the timeout, starting recording or sending.
	/// </summary>
	public void Act(int iType)
	{
		if (iType == 100)
		{
			m_iStat = -1;
			ClickReady();
		}
		else if (iType == 101)
		{
			ClickCatchMotion();
		}
		else if (iType == 102)
		{
			ClickPose();
		}
		else if (iType == 103)
		{
			m_iStat = -1;
			ClickStand(1);
		}
		else if (iType == 104)
		{
			m_bReduce = true;
		}
		else if (iType == 105)
		{
			m_iStat = -1;
			GameObject effect2 = (Instantiate(Resources.Load("prefab/death"), m_bone[ (int)BONE.NECK].transform.position, m_bone[ (int)BONE.BODY ].transform.rotation) as GameObject);
			effect2.transform.SetParent(m_bone[ (int)BONE.NECK ].transform);
			m_MainScript.ShowGameOver(true, m_iIndex);
			m_MainScript.ShowAd();
		}
	}

	public void StartGame()
	{
	}


	IEnumerator CheckClickTimeout( float fDelay )
	{
		yield return new WaitForSeconds( fDelay );
		ClickAct();
	}

	void PlaySnd(int iIndex)
	{
		// The sound component is looked up on every call; iIndex is an SND value.
		FindObjectOfType<sound>().PlaySound( iIndex );
	}
}
