/*
 * Drives one ball that, once launched, speeds up sideways toward a speed cap and steps through
 * five effect tiers with camera shakes and sounds. It also keeps the camera and a parallax
 * background on the ball or on a knocked-away character. StartFlyingBall gives the launch impulse
 * and sets the cap and force step, from GameMode.iMode or from the previous over-limit state.
 * FixedUpdate then pushes the ball each physics step and calls CheckSpeed. Touching a player
 * either hangs the ball on that player's hand through the HingeJoint2D or knocks the player away;
 * in mode 3 the local result is also sent through netmgr. Other contacts in flight break tagged
 * boxes into sprite pieces or shove the body that was hit.
 */
using UnityEngine;
using System.Collections;

public class BallCollision : MonoBehaviour {

    /// <summary>
    /// Set by StartFlyingBall and cleared by a catch or any player collision; it gates the force in
    /// FixedUpdate and the box and body reactions in OnCollisionEnter2D.
    /// </summary>
    public bool m_bFlyingBall;
    /// <summary>
    /// Player contacts are handled only while this is true; this class only ever clears it.
    /// </summary>
    public bool m_FlyBall;

    /// <summary>
    /// A value of 1 sends the ball toward negative x, and any other value toward positive x. It
    /// drives the launch impulse, the per-step force, the cap check and the debris direction.
    /// </summary>
    public int m_iAttackIndex;

    public Transform m_arrow;
    /// <summary>
    /// Indices 0 to 4 are used directly in StartFlyingBall and CheckSpeed, so the array needs at
    /// least five entries.
    /// </summary>
    public Transform[] m_ballEffect;
    /// <summary>
    /// Goes back to 0 at each launch and only moves up one tier at a time in CheckSpeed.
    /// </summary>
    private int m_iBallEffect ; // 0 nomal , 1, 2, 3, 4 
    /// <summary>
    /// Stays at -1 so the camera does not move until HitFly sets 1 or 2, or CatchBall or a second
    /// or later launch sets 0.
    /// </summary>
    public int m_iFollowType = -1; // 0 ball, 1 character2 , 2 character
    /// <summary>
    /// The signed x velocity sampled in FixedUpdate; only its magnitude is shown or compared.
    /// </summary>
    private float m_fBallSpeed;

    public script_km m_txtSpeed;
    public script_km m_BallCount;

    /// <summary>
    /// Filled by name in Start: [0] is "character2" and [1] is "character". Both are dereferenced
    /// in Update and CatchBall.
    /// </summary>
    private GameObject[] m_charac = new GameObject[2];

    public Renderer m_Ground;
    public Renderer m_Mountain;
    public Renderer m_Tree;


    /// <summary>
    /// Set when tier 4 is reached and never cleared in this class. It makes every later launch grow
    /// the force step instead of restoring the mode presets.
    /// </summary>
    private bool m_bBallOverLimit;

    /// <summary>
    /// The first launch keeps the current camera follow type; every later launch switches it to
    /// following the ball.
    /// </summary>
    private bool m_bFirstTime = true;


    /// <summary>
    /// Cap on the ball's x speed, reapplied per mode at each launch unless the over-limit state is
    /// set.
    /// </summary>
    public float m_fBallLimitSpeed = 400.0f;
    /// <summary>
    /// Force added along x on each physics step while the ball is below the cap.
    /// </summary>
    public float m_fSpeedStep = 15 ;
    private float m_fAddStep = 30;


    /// <summary>
    /// Array sizes match the 5 and 8 sprites loaded in Start and the piece counts used when a box
    /// breaks.
    /// </summary>
    private Sprite[] m_Woodpiece = new Sprite[5];
    private Sprite[] m_Stonepiece = new Sprite[8];
    void Awake()
    {
        // Effects start hidden; StartFlyingBall shows tier 0 when the ball is launched.
        for (int i = 0; i < m_ballEffect.Length; i++)
        {
            m_ballEffect[i].gameObject.SetActive(false);
        }
    }
    // Use this for initialization
    void Start()
    {
        // The static catch counter restarts whenever this component starts. Mode 1 reads it when
        // deciding whether a player is knocked away.
        GameMode.iCatchBallCount = 0;

        m_charac[0] = GameObject.Find("character2");
        m_charac[1] = GameObject.Find("character");


        for (int i = 0; i < 5; i++)
        {
            // Sprite names are numbered from 1, so index i loads piece i + 1.
            m_Woodpiece[i] = Resources.Load<Sprite>(string.Format("box/wood_box_p_{0}", i + 1));
        }

        for (int i = 0; i < 8; i++)
        {
            m_Stonepiece[i] = Resources.Load<Sprite>(string.Format("box/stone_piece_{0}", i + 1));
        }
    }

    // Update is called once per frame
    void Update()
    {
        // The camera is looked up by name every frame, and only its x changes, so y and z stay as
        // they were.
        Vector3 temp = GameObject.Find("Main Camera").transform.position;
        if (m_iFollowType == 0)
        {
            temp.x = transform.position.x;
            GameObject.Find("Main Camera").transform.position = temp;

            MoveBackground(temp.x);
        }
        else if (m_iFollowType == 1)
        {
            // Follows the "body" child rather than the character root, because that is the part
            // that moves when the character is knocked away.
            temp.x = m_charac[0].transform.FindChild("body").transform.position.x;
            GameObject.Find("Main Camera").transform.position = temp;
            MoveBackground(temp.x);
        }
        else if (m_iFollowType == 2)
        {
            temp.x = m_charac[1].transform.FindChild("body").transform.position.x;
            GameObject.Find("Main Camera").transform.position = temp;
            MoveBackground(temp.x);
        }

        // The two-argument Vector3 puts the arrow at z = 0, level with the ball in x and y.
        m_arrow.position = new Vector3(transform.position.x, transform.position.y);
    }

    /// <summary>
    /// Parallax: the ground scrolls fastest and the mountains slowest. For camera x = 100, the
    /// offsets are ground 2.0, tree 0.5 and mountain 0.1.
    /// </summary>
    private void MoveBackground(float x)
    {
        // 그라운드 , 마운틴 , 나무 
        m_Ground.material.mainTextureOffset = new Vector3(x * .02f, 0.0f);
        m_Mountain.material.mainTextureOffset = new Vector3(x * .001f, 0.0f);
        m_Tree.material.mainTextureOffset = new Vector3(x * .005f, 0.0f);
    }

    /// <summary>
    /// Returns the speed from the last physics step in which the ball was flying; the value is not
    /// refreshed once the ball stops flying.
    /// </summary>
    public float GetBallVelocity()
    {
        return Mathf.Abs(m_fBallSpeed);
    }

    public void StartFlyingBall(int iIndex)
    {
        m_bFlyingBall = true;
        m_iAttackIndex = iIndex;
        if (m_iAttackIndex == 1)
        {
            GetComponent<Rigidbody2D>().AddForce(new Vector2(-20, 0.0f), ForceMode2D.Impulse);
        }
        else
        {
            GetComponent<Rigidbody2D>().AddForce(new Vector2(20, 0.0f), ForceMode2D.Impulse);
        }
        m_iBallEffect = 0; // 초기화 
        m_ballEffect[0].gameObject.SetActive(true);
        m_ballEffect[1].gameObject.SetActive(false);
        m_ballEffect[2].gameObject.SetActive(false);
        m_ballEffect[3].gameObject.SetActive(false);
        m_ballEffect[4].gameObject.SetActive(false);

        // The first launch leaves m_iFollowType as it is; every later launch forces the camera
        // onto the ball.
        if (m_bFirstTime)
        {
            m_bFirstTime = false;
        }
        else
        {
            m_iFollowType = 0;
        }



        // After the over-limit state is set, each launch adds m_fAddStep and the cap stays as it
        // was. With mode 1 the step goes 15, 45, 75 and so on, and the twelfth launch would reach
        // 375, which is clamped to 350.
        if (m_bBallOverLimit)
        {
            m_fSpeedStep = m_fSpeedStep + m_fAddStep;
            if (m_fSpeedStep > 350.0f)
            {
                m_fSpeedStep = 350.0f;
            }
        }
        else
        {
            // Modes 2 and 3 raise both the cap and the step; every other mode uses 400 and 15.
            if(GameMode.iMode == 2 )
            {
                m_fBallLimitSpeed = 600.0f;
                m_fSpeedStep = 20.0f;
            }
            else if(GameMode.iMode == 3 )
            {
                m_fBallLimitSpeed = 800.0f;
                m_fSpeedStep = 22.0f;
            }
            else
            {
                m_fBallLimitSpeed = 400.0f;
                m_fSpeedStep = 15.0f;
            }
        }
    }
    /// <summary>
    /// The speed thresholds are 50, 150, 300 and 400. Each band moves up only from the tier just
    /// below it, so a tier can only be entered after the previous band was seen in some physics
    /// step.
    /// </summary>
    private void CheckSpeed()
    {
        float v = Mathf.Abs( m_fBallSpeed );
        // The shown number is |x speed| × 2.5 truncated, so a speed of -200 shows 500.
        int iSpeed = (int)Mathf.Abs(m_fBallSpeed*2.5f);
        m_txtSpeed.SetNumber(iSpeed);

        // With the default cap the ball is snapped to exactly 400, which satisfies >= 400 and
        // reaches tier 4. Tier 3's effect stays visible at this tier, unlike the lower tiers,
        // which each hide the previous one.
        if (v >= 400.0f)
        {
            if(m_iBallEffect == 3)
            {
                m_iBallEffect = 4;
                m_ballEffect[4].gameObject.SetActive(true);
                GameObject.Find("Main Camera").GetComponent<ShakeScript>().DoShake();
                m_bBallOverLimit = true;
                PlaySnd((int)SND.fly4);
            }
            

        }
        else if (v > 300.0f)
        {
            if (m_iBallEffect == 2)
            {
                GameObject.Find("Main Camera").GetComponent<ShakeScript>().DoShake();
                m_iBallEffect = 3;
                m_ballEffect[3].gameObject.SetActive(true);
                m_ballEffect[2].gameObject.SetActive(false);
                m_ballEffect[0].gameObject.SetActive(false);
                m_ballEffect[1].gameObject.SetActive(false);
                PlaySnd((int)SND.fly3);
            }
        }
        else if (v > 150.0f)
        {
            
            if (m_iBallEffect == 1)
            {
                GameObject.Find("Main Camera").GetComponent<ShakeScript>().DoShake();
                m_iBallEffect = 2;
                m_ballEffect[2].gameObject.SetActive(true);
                m_ballEffect[0].gameObject.SetActive(false);
                m_ballEffect[1].gameObject.SetActive(false);
                PlaySnd((int)SND.fly2);
            }
        }
        else if (v > 50.0f)
        {
            if(m_iBallEffect == 0)
            {
                GameObject.Find("Main Camera").GetComponent<ShakeScript>().DoShake();
                m_iBallEffect = 1;
                m_ballEffect[1].gameObject.SetActive(true);
                m_ballEffect[0].gameObject.SetActive(false);
                PlaySnd((int)SND.fly);
            }
        }

    }
    /// <summary>
    /// The cap test uses the velocity read before this step's force. At or past the cap, the
    /// velocity is set to exactly the cap and y velocity is set to zero; otherwise m_fSpeedStep is
    /// added as a continuous force.
    /// </summary>
    void FixedUpdate()
    {
       
        if(m_bFlyingBall)
        {
            m_fBallSpeed = GetComponent<Rigidbody2D>().velocity.x;
            if (m_iAttackIndex == 1)
            {
                if(m_fBallSpeed <= -m_fBallLimitSpeed)
                {
                    GetComponent<Rigidbody2D>().velocity = new Vector2(-m_fBallLimitSpeed, 0.0f);
                }
                else
                {
                    GetComponent<Rigidbody2D>().AddForce(new Vector2(-m_fSpeedStep, 0.0f));
                }

            }
            else
            {
                if(m_fBallSpeed >= m_fBallLimitSpeed)
                {
                    GetComponent<Rigidbody2D>().velocity = new Vector2(m_fBallLimitSpeed, 0.0f);
                }
                else
                {
                    GetComponent<Rigidbody2D>().AddForce(new Vector2(m_fSpeedStep, 0.0f));
                }
            }

            Vector3 position = transform.localPosition;
            // Pulls the height 10% of the way to -2.54 each step. Starting at y = 0, the height
            // becomes -0.254, then about -0.483.
            float posY = Mathf.Lerp(position.y, -2.54f, 0.1f);
            position.y = posY;
            transform.localPosition = position;


            CheckSpeed();
           
          
        }
    }
   
    /// <summary>
    /// A player in its attack state is ignored. Only a "glove" contact from a player whose catch is
    /// enabled catches the ball, and in mode 3 only when that player is the local one, which is
    /// then reported as message type 2.
    /// </summary>
    void OnTriggerEnter2D(Collider2D other)
    {
     
        player temp = other.GetComponentInParent<player>();
        if (temp)
        {
            if (temp.m_bAttack == true){
                return;

            }
            if (m_FlyBall)
            {
                if(GameMode.iMode == 3)
                {
                    // This if has no braces, so it guards only the glove check under it.
                    if(GameMode.myIndex == temp.m_iIndex )
                    if ( other.tag == "glove" && temp.m_bCatchEnable)
                    {
                        CatchBall(temp);
                        // 패킷 cath ball 보냄 
                        StartCoroutine(ReSend(2));
                    }
                    
                }
                else
                {
                    if (other.tag == "glove" && temp.m_bCatchEnable)
                    {
                        CatchBall(temp);
                        Debug.Log(" OK~~~~~~~~~~~~~~~~~~Glove");
                    }
                }
               
            }
        }
    }

    /// <summary>
    /// Sends the same message three times, 0.1 seconds apart: type 2 after a catch and type 3 after
    /// a hit.
    /// </summary>
    IEnumerator ReSend(int iType)
    {
        GameObject.FindWithTag("mynetworkmgr").GetComponent<netmgr>().SendMsg(iType, 0);
        yield return new WaitForSeconds(0.1f);
        GameObject.FindWithTag("mynetworkmgr").GetComponent<netmgr>().SendMsg(iType, 0);
        yield return new WaitForSeconds(0.1f);
        GameObject.FindWithTag("mynetworkmgr").GetComponent<netmgr>().SendMsg(iType, 0);
    }
    /// <summary>
    /// A player contact ends the flight before deciding between a catch and a knock-away, so
    /// FixedUpdate stops pushing either way.
    /// </summary>
    void OnCollisionEnter2D(Collision2D coll)
    {

        player temp = coll.gameObject.GetComponentInParent<player>();
        if (temp)
        {
            if (temp.m_bAttack == true)
            {
                return;

            }
            if (m_FlyBall)
            {
                m_FlyBall = false;
                m_bFlyingBall = false;
                if (GameMode.iMode == 3 )
                {

                    
                        // In mode 3, a contact with a non-local player stops the ball here without
                        // a catch or a hit.
                        if (GameMode.myIndex == temp.m_iIndex)
                        {
                            if (coll.gameObject.tag == "glove" && temp.m_bCatchEnable)
                            {
                                CatchBall(temp);
                                // 패킷 cath ball 보냄 
                                StartCoroutine(ReSend(2));
                            }
                            else
                            {
                                HitFly(temp);
                                GameObject.FindWithTag("main").GetComponent<main_script>().Win(false);
                                // 패킷 hithit 보냄 
                                StartCoroutine(ReSend(3));
                            }
                        }
                    
                   
                }
                else
                {
                    if (coll.gameObject.tag == "glove" && temp.m_bCatchEnable)
                    {
                        CatchBall(temp);
                    }
                    else if (GameMode.iMode == 1)
                    {
                        if (temp.m_iIndex == 0)
                        {
                            bool bCatch = false;
                            if (temp.m_iHitCount == 0)
                            {
                                if (GameMode.iCatchBallCount >= 10)
                                {
                                    bCatch = true;
                                }

                            }
                            else if (temp.m_iHitCount == 1)
                            {
                                if (GameMode.iCatchBallCount >= 20)
                                {
                                    bCatch = true;
                                }

                            }

                            if (GameMode.iCatchBallCount <= 10)
                            {
                                if (temp.m_iHitCount < 1)
                                {
                                    // The integer Random.Range excludes its upper bound, so it
                                    // returns 0 to 9 and this is true one time in ten.
                                    if (Random.Range(0, 10) == 0)
                                    {
                                        bCatch = true;
                                    }
                                }
                            }
                            else if (GameMode.iCatchBallCount <= 20)
                            {
                                if (temp.m_iHitCount < 2)
                                {
                                    if (Random.Range(0, 10) == 0)
                                    {
                                        bCatch = true;
                                    }
                                }
                            }

                            if(bCatch)
                            {
                                HitFly(temp);
                            }
                            else
                            {
                                CatchBall(temp);
                            }

                        }
                        else
                        {
                            HitFly(temp);
                        }
                    }
                    else
                    {
                        HitFly(temp);
                    }
                }
               
            }
        }
        else
        {
            // Non-player contacts matter only while the ball is flying.
            if(m_bFlyingBall)
            {
                if(coll.gameObject.tag == "wood_box" || coll.gameObject.tag == "stone_box" )
                {
                    PlaySnd((int)SND.boxcrash);
                    Vector3 v;
                    // A wood box breaks into 5 pieces at scale 4 and a stone box into 8 pieces at
                    // scale 3. icnt later picks which sprite array to use.
                    int icnt = 5;
                    if (coll.gameObject.tag == "wood_box")
                    {
                        v = new Vector3(4, 4, 1);
                    }
                    else
                    {
                        icnt = 8;
                        v = new Vector3(3, 3, 1);
                    }
                    for(int i = 0 ; i < icnt; i ++)
                       {
                        // Each piece gets its own physics, a random push mostly along the ball's
                        // direction, and a spin. Each piece is destroyed after 10 seconds.
                        GameObject go = new GameObject("stonebox_broken");
                        go.AddComponent<Transform>();
                        go.AddComponent<SpriteRenderer>();
                        go.AddComponent<Rigidbody2D>();
                        if (icnt == 5)
                        {
                            go.GetComponent<SpriteRenderer>().sprite = m_Woodpiece[i];
                        }
                        else
                        {
                            go.GetComponent<SpriteRenderer>().sprite = m_Stonepiece[i];
                        }

                        go.transform.localPosition = coll.transform.position;
                        go.AddComponent<PolygonCollider2D>();
                        go.transform.localScale = v;
                        if (m_iAttackIndex == 1)
                        {
                            // The x impulse falls between -80 and 10, so pieces mostly fly left
                            // with the ball.
                            go.GetComponent<Rigidbody2D>().AddForce(new Vector2(Random.Range(10.0f, -80.0f), Random.Range(-50.0f, 50.0f)), ForceMode2D.Impulse);
                        }
                        else
                        {
                            go.GetComponent<Rigidbody2D>().AddForce(new Vector2(Random.Range(-10.0f, 80.0f), Random.Range(-50.0f, 50.0f)), ForceMode2D.Impulse);
                        }
                        go.GetComponent<Rigidbody2D>().AddTorque(Random.Range(20.0f, 100.0f), ForceMode2D.Impulse);
                        Destroy(go.gameObject, 10.0f);
                    }

                    // The box is removed at once, and only its pieces stay on screen.
                    Destroy(coll.gameObject);
                }
                else // 내려치고 튀어나가고 
                {
                    // Any other object hit in flight needs a Rigidbody2D. It is pushed 20 to 80
                    // units along the ball's direction, with a random vertical part between -50
                    // and 50.
                    if (m_iAttackIndex == 1)
                    {

                        coll.gameObject.GetComponent<Rigidbody2D>().AddForce(new Vector2(Random.Range(-20.0f, -80.0f), Random.Range(-50.0f, 50.0f)), ForceMode2D.Impulse);
                    }
                    else
                    {
                        coll.gameObject.GetComponent<Rigidbody2D>().AddForce(new Vector2(Random.Range(20.0f, 80.0f), Random.Range(-50.0f, 50.0f)), ForceMode2D.Impulse);
                    }
                }
                

            }
        }
       
    }
    
    /// <summary>
    /// Places the ball at the hand and hangs it on the hand's body with a zero anchor. The collider
    /// is made a trigger so the held ball does not collide.
    /// </summary>
    public void ReadyBallWithHand(Transform t)
    {
        transform.position = new Vector3(t.position.x, t.position.y);
        GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
        GetComponent<HingeJoint2D>().connectedBody = t.GetComponent<Rigidbody2D>();
        GetComponent<HingeJoint2D>().connectedAnchor = new Vector2(0, 0);
        GetComponent<CircleCollider2D>().isTrigger = true;
        GetComponent<HingeJoint2D>().enabled = true;
        GetComponent<CircleCollider2D>().isTrigger = true;
    }

    /// <summary>
    /// In mode 3, m_bCatchBall lets a player catch only once, even though the trigger and collision
    /// handlers can both call this method. The ball then hangs from the player's left hand at an
    /// offset chosen by player index.
    /// </summary>
    public void CatchBall(player p)
    {
        if(GameMode.iMode == 3 )
        {
            if (p.m_bCatchBall == false )
            {

                p.m_bCatchBall = true;
                m_FlyBall = false;
                m_bFlyingBall = false;
                m_iFollowType = 0;
                p.ClickCatch();

                // The assignment raises the static counter and passes the new value to the
                // display.
                m_BallCount.SetNumber(GameMode.iCatchBallCount = GameMode.iCatchBallCount + 1);
                GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
                GetComponent<HingeJoint2D>().connectedBody = p.GetHandLeftRigibody();
                // A catch by player index 1 clears the attack flag of "character2"; any other
                // index clears the attack flag of "character".
                if (p.m_iIndex == 1)
                {
                    GetComponent<HingeJoint2D>().connectedAnchor = new Vector2(0.21f, -0.3f);
                    m_charac[0].GetComponent<player>().m_bAttack = false;
                }
                else
                {
                    GetComponent<HingeJoint2D>().connectedAnchor = new Vector2(0.2f, -0.28f);
                    m_charac[1].GetComponent<player>().m_bAttack = false;
                }


                GetComponent<CircleCollider2D>().isTrigger = true;
                GetComponent<HingeJoint2D>().enabled = true;
            }
            
        }
        else
        {
            m_FlyBall = false;
            m_bFlyingBall = false;
            m_iFollowType = 0;
            p.ClickCatch();

            m_BallCount.SetNumber(GameMode.iCatchBallCount = GameMode.iCatchBallCount + 1);
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
            GetComponent<HingeJoint2D>().connectedBody = p.GetHandLeftRigibody();
            if (p.m_iIndex == 1)
            {
                GetComponent<HingeJoint2D>().connectedAnchor = new Vector2(0.21f, -0.3f);
                m_charac[0].GetComponent<player>().m_bAttack = false;
            }
            else
            {
                GetComponent<HingeJoint2D>().connectedAnchor = new Vector2(0.2f, -0.28f);
                m_charac[1].GetComponent<player>().m_bAttack = false;
            }


            GetComponent<CircleCollider2D>().isTrigger = true;
            GetComponent<HingeJoint2D>().enabled = true;
        }
        
    }

    /// <summary>
    /// In mode 3, m_bLive makes sure a player is knocked away only once. The camera then follows
    /// the character chosen from the player's m_iIndex.
    /// </summary>
    public void HitFly(player p)
    {
        if(GameMode.iMode == 3 )
        {
            if(p.m_bLive)
            {
                p.m_bLive = false;
                GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
                p.ClickHitFly();
                if (p.m_iIndex == 1)
                {
                    m_iFollowType = 2;
                }
                else
                {
                    m_iFollowType = 1;
                }
            }
            
        }
        else 
        {
            GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
            p.ClickHitFly();
            if (p.m_iIndex == 1)
            {
                m_iFollowType = 2;
            }
            else
            {
                m_iFollowType = 1;
            }
        }
        
    }

    /// <summary>
    /// Looks up the sound object on every call before playing the given index.
    /// </summary>
    private void PlaySnd(int iIndex)
    {
        sound mgr = FindObjectOfType<sound>();
        mgr.PlaySound(iIndex);
    }
}
