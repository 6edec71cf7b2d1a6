// The start's level 0: the objects, names, tags, components and inspector values of the game's
// scene, as the engine's editor would have saved them. Art and sounds are blank placeholders.
using System;
using System.Linq;
using System.Reflection;
using TOAST.RealTime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Builds level 0 and answers the start's commands.</summary>
public static class Scene
{
    /// <summary>Lobby address, app key, room type and nickname (null: the inspector's default) for the network manager's inspector.</summary>
    public static string Lobby = "", AppKey = "", RoomType = "default", Nick;

    // Bones in BONE order: name, x toward the enemy, y, collider radius.
    private static readonly (string name, float x, float y, float r)[] Bones =
    {
        ("body", 0f, -2.45f, 0.5f), ("head", 0f, -1.45f, 0.3f), ("upper_arm_l", 0.3f, -2.05f, 0.2f), ("arm_l", 0.5f, -2.3f, 0.2f),
        ("upper_leg_l", 0.15f, -3.25f, 0.25f), ("leg_l", 0.15f, -3.75f, 0.25f), ("upper_arm_r", -0.3f, -2.05f, 0.2f), ("arm_r", -0.5f, -2.3f, 0.2f),
        ("upper_leg_r", -0.15f, -3.25f, 0.25f), ("leg_r", -0.15f, -3.75f, 0.25f), ("hand_l", 0.75f, -2.55f, 0.2f), ("hand_r", -0.7f, -2.55f, 0.2f),
        ("shoes_l", 0.2f, -4.1f, 0.2f), ("shoes_r", -0.2f, -4.1f, 0.2f), ("neck", 0f, -1.85f, 0.15f), ("hip", 0f, -3f, 0.3f),
    };

    /// <summary>Registers level 0 with the engine stand-in.</summary>
    public static void Register() => Engine.RegisterLevel(0, "main", Build);

    /// <summary>Builds level 0 (called by the engine on each load of the level).</summary>
    public static void Build()
    {
        GameObject cam = Obj("Main Camera", null, 0, 0, "MainCamera");
        cam.transform.localPosition = new Vector3(0, 0, -10);
        cam.AddComponent<ShakeScript>();
        GameObject attack = Obj("BallAttack", null, 0, 0);
        // The project's gravity; the ground holds the bodies so that the ball (flying at y -2.54) meets them.
        Physics2D.gravity = new Vector2(0, -9.81f);
        GameObject floor = Obj("ground", null, 0, -2.95f);
        floor.AddComponent<EdgeCollider2D>();
        Renderer ground = floor.AddComponent<SpriteRenderer>();
        Renderer mountain = Obj("mountain", null, 0, 2f).AddComponent<SpriteRenderer>();
        Renderer tree = Obj("tree", null, 0, 0f).AddComponent<SpriteRenderer>();
        GameObject canvas = Obj("Canvas", null, 0, 0);

        GameObject sound = Obj("sound", null, 0, 0);
        sound.AddComponent<sound>().impact = Enumerable.Range(0, 41)
            .Select(i => Resources.Load<AudioClip>("sound/" + Enum.GetName(typeof(SND), i))).ToArray();

        Character("character", 1, 6f, canvas);
        Character("character2", 0, -6f, canvas);

        // The ball rests in the first thrower's right hand until it is readied.
        GameObject ball = Obj("ball", attack.transform, 6f - 0.7f, -2.55f, "ball");
        Rigidbody2D flight = ball.AddComponent<Rigidbody2D>();
        flight.mass = 0.5f;
        flight.gravityScale = 0;
        ball.AddComponent<CircleCollider2D>().radius = 0.25f;
        ball.AddComponent<HingeJoint2D>().enabled = false;
        BallCollision bc = ball.AddComponent<BallCollision>();
        bc.m_ballEffect = Enumerable.Range(0, 5).Select(i => Obj("effect" + i, ball.transform, 6f - 0.7f, -2.55f).transform).ToArray();
        bc.m_arrow = Obj("ball_arrow", null, 6f - 0.7f, 3f).transform;
        bc.m_txtSpeed = Number("speed", canvas, 4);
        bc.m_BallCount = Number("count", canvas, 3);
        bc.m_Ground = ground;
        bc.m_Mountain = mountain;
        bc.m_Tree = tree;

        // In the ball's first path: a wood box, a stone box and a loose body.
        Box("wood_box", 2.5f);
        Box("stone_box", -0.5f);
        GameObject rock = Obj("rock", null, -3f, -2.6f);
        rock.AddComponent<Rigidbody2D>().drag = 0.5f;
        rock.AddComponent<CircleCollider2D>().radius = 0.4f;

        main_script ms = Obj("main", null, 0, 0, "main").AddComponent<main_script>();
        ms.m_objMenu = Panel("menu", canvas);
        ms.m_objGameOver = Panel("gameover", canvas);
        ms.m_objWin = Panel("win", canvas);
        ms.m_objLose = Panel("lose", canvas);
        ms.m_txtLoser = Obj("loser", ms.m_objGameOver.transform, 0, 1f).AddComponent<TextMesh>();

        GameObject net = Obj("mynetworkmgr", null, 0, 0, "mynetworkmgr");
        NetworkManager nm = net.AddComponent<NetworkManager>();
        net.AddComponent<NetworkManagerHUD>();
        net.AddComponent<netmgr>();
        net.AddComponent<NetworkIdentity>().BelongToMaster = true;
        Inspect(nm, "_url", Lobby);
        Inspect(nm, "_appkey", AppKey);
        Inspect(nm, "_roomType", RoomType);
        if (Nick != null)
        {
            Inspect(nm, "_nickName", Nick);
        }
    }

    private static GameObject Obj(string name, Transform parent, float x, float y, string tag = null)
    {
        var g = new GameObject(name);
        if (tag != null)
        {
            g.tag = tag;
        }
        g.transform.SetParent(parent);
        g.transform.position = new Vector3(x, y, 0);
        return g;
    }

    private static GameObject Panel(string name, GameObject canvas)
    {
        GameObject g = Obj(name, canvas.transform, 0, 0);
        g.AddComponent<Image>();
        g.SetActive(false);
        return g;
    }

    private static void Inspect(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>A ragdoll: sixteen hinged bones, arrow, smoke, nickname and its on-screen button.</summary>
    private static void Character(string name, int index, float x, GameObject canvas)
    {
        GameObject root = Obj(name, null, x, 0);
        float facing = index == 1 ? -1f : 1f;
        var bones = new Transform[Bones.Length];
        for (int i = 0; i < Bones.Length; i++)
        {
            (string bone, float bx, float by, float r) = Bones[i];
            GameObject g = Obj(bone, root.transform, x + bx * facing, by, i == (int)BONE.HAND_L ? "glove" : null);
            Rigidbody2D rb = g.AddComponent<Rigidbody2D>();
            rb.mass = i == 0 ? 5f : 0.5f;
            rb.drag = 0.5f;
            rb.gravityScale = 4f;
            g.AddComponent<CircleCollider2D>().radius = r;
            if (i > 0)
            {
                HingeJoint2D h = g.AddComponent<HingeJoint2D>();
                h.connectedBody = bones[0].GetComponent<Rigidbody2D>();
                h.connectedAnchor = new Vector2(bx * facing, by - Bones[0].y);
            }
            bones[i] = g.transform;
        }
        player p = root.AddComponent<player>();
        p.m_iIndex = index;
        p.m_bone = bones;
        p.m_Arrow = Obj("arrow", root.transform, x, 1f).transform;
        GameObject smog = Obj("smog", root.transform, x, -4.2f);
        smog.SetActive(false);
        p.m_smog = smog.transform;
        GameObject nick = Obj("nickname", root.transform, x, 0f);
        p.m_nickName = nick.AddComponent<TextMesh>();
        nick.SetActive(false);
        GameObject button = Obj("button_" + name, canvas.transform, x, -6f);
        p.m_btnSprite = button.AddComponent<Image>();
    }

    /// <summary>A number display: script_km with ten digit sprites and one Image per digit.</summary>
    private static script_km Number(string name, GameObject canvas, int digits)
    {
        GameObject g = Obj(name, canvas.transform, 0, 4f);
        script_km km = g.AddComponent<script_km>();
        km.m_num = Enumerable.Range(0, 10).Select(i => Resources.Load<Sprite>("num/" + i)).ToArray();
        km.gobj = Enumerable.Range(0, digits).Select(i => Obj(name + "_digit" + i, g.transform, -i, 4f)).ToArray();
        foreach (GameObject d in km.gobj)
        {
            Image img = d.AddComponent<Image>();
            img.sprite = km.m_num[0];
            img.enabled = d == km.gobj[0];
        }
        return km;
    }

    private static void Box(string tag, float x)
    {
        GameObject box = Obj(tag, null, x, -3.2f, tag);
        box.transform.localScale = new Vector3(8, 8, 1);
        box.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("box/" + tag);
        box.AddComponent<BoxCollider2D>();
        box.AddComponent<Box_Broken>();
    }

    /// <summary>The player with that index.</summary>
    public static player Player(int index) => UnityEngine.Object.FindObjectsOfType<player>().First(p => p.m_iIndex == index);

    /// <summary>The number a script_km shows, read from its digit Images' sprites (least significant first).</summary>
    public static string Read(script_km km) => string.Concat(km.gobj.Reverse()
        .Select(g => g.GetComponent<Image>()).Where(i => i.enabled).Select(i => Array.IndexOf(km.m_num, i.sprite).ToString()));

    /// <summary>What the screen shows: the numbers, the buttons' icons, the active panels and the nicknames.</summary>
    public static string Show()
    {
        BallCollision bc = UnityEngine.Object.FindObjectOfType<BallCollision>();
        main_script ms = UnityEngine.Object.FindObjectOfType<main_script>();
        string text = "speed " + Read(bc.m_txtSpeed) + ", catches " + Read(bc.m_BallCount) + "\n";
        foreach (player p in UnityEngine.Object.FindObjectsOfType<player>().OrderBy(p => p.m_iIndex))
        {
            text += "player " + p.m_iIndex + ": button " + (p.m_btnSprite.enabled ? p.m_btnSprite.sprite?.name : "hidden") +
                (p.m_nickName.gameObject.activeSelf ? ", nickname " + p.m_nickName.text : "") + "\n";
        }
        GameObject[] panels = { ms.m_objMenu, ms.m_objGameOver, ms.m_objWin, ms.m_objLose };
        return text + "panels: " + string.Join(", ", panels.Where(g => g.activeSelf).Select(g => g.name == "gameover" ? "gameover (" + ms.m_txtLoser.text + ")" : g.name));
    }

    /// <summary>
    /// Applies one command line (act N, replay, type TEXT, click LABEL, gui, show); returns the seconds to
    /// wait before the next command (wait S), or -1 for quit.
    /// </summary>
    public static float Command(string line)
    {
        string[] w = line.Trim().Split(' ', 2);
        string arg = w.Length > 1 ? w[1] : "";
        switch (w[0])
        {
            case "act" when int.TryParse(arg, out int index) && index is 0 or 1:
                player p = Player(index);
                if (p.m_btnSprite.enabled)
                {
                    p.ClickAct();
                }
                else
                {
                    Console.WriteLine("button " + arg + " is hidden");
                }
                break;
            case "replay":
                Player(1).ClickReplay();
                break;
            case "type":
                Engine.TypeText(arg);
                break;
            case "click":
                Engine.PressButton(arg);
                break;
            case "gui":
                Console.WriteLine("labels: " + string.Join(" | ", Engine.GuiLabels) + "\nbuttons: " + string.Join(" | ", Engine.GuiButtons));
                break;
            case "show":
                Console.WriteLine(Show());
                break;
            case "wait" when float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds):
                return seconds;
            case "quit":
                return -1;
            case "":
                break;
            default:
                Console.WriteLine("commands: act N, replay, type TEXT, click LABEL, gui, show, wait S, quit");
                break;
        }
        return 0;
    }
}
