using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>The game's jobs, run through the scene the start builds, frames stepped by the engine stand-in.</summary>
public class GameTests : IDisposable
{
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public GameTests() => Console.SetOut(_out);

    public void Dispose()
    {
        Console.SetOut(_console);
        Assert.Empty(Engine.Exceptions);
    }

    /// <summary>Builds level 0 in the mode, with Random seeded, and runs the first frame (Start).</summary>
    internal static void Start(int mode, int seed = 1)
    {
        Engine.Reset();
        UnityEngine.Random.InitState(seed);
        GameMode.iMode = mode;
        Scene.Register();
        Engine.LoadLevel(0);
        Engine.Step(0.02f);
    }

    /// <summary>Steps 0.02 s frames for up to <paramref name="seconds"/>, or until the condition holds.</summary>
    internal static bool Run(float seconds, Func<bool> until = null)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (until != null && until())
            {
                return true;
            }
            Engine.Step(0.02f);
        }
        return until == null || until();
    }

    internal static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

    internal static BallCollision Ball => UnityEngine.Object.FindObjectOfType<BallCollision>();

    internal static Rigidbody2D Body(int index) => Scene.Player(index).m_bone[(int)BONE.BODY].GetComponent<Rigidbody2D>();

    internal static Transform Glove(int index) => Scene.Player(index).m_bone[(int)BONE.HAND_L];

    internal static float CameraX => GameObject.Find("Main Camera").transform.position.x;

    /// <summary>Moves a player (its body; the hinged bones follow) to x, so a long throw can speed up.</summary>
    internal static void MoveTo(int index, float x)
    {
        foreach (Transform b in Scene.Player(index).m_bone)
        {
            b.position = new Vector3(b.position.x + x - Body(index).position.x, b.position.y, 0);
        }
    }

    private static int Stage() => Enumerable.Range(0, 5).Last(i => i == 0 || Ball.m_ballEffect[i].gameObject.activeSelf);

    [Fact]
    public void Throw_speeds_up_through_the_stages_shatters_the_boxes_and_is_caught_then_thrown_back()
    {
        Start(2);
        MoveTo(0, -6000f);
        Rigidbody2D ball = Ball.GetComponent<Rigidbody2D>();
        Rigidbody2D rock = GameObject.Find("rock").GetComponent<Rigidbody2D>();

        Scene.Command("act 1");
        Assert.True(Run(3f, () => Ball.m_FlyBall));
        Assert.False(Ball.GetComponent<HingeJoint2D>().enabled);
        Assert.Equal("BallAttack", Ball.transform.parent.name);

        // The flying ball shatters the wood box into 5 pieces and the stone box into 8, and pushes the rock.
        Run(1f);
        Assert.Null(GameObject.Find("wood_box"));
        Assert.Null(GameObject.Find("stone_box"));
        Assert.Equal(13, UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.name == "stonebox_broken"));
        Assert.True(rock.velocity.x < -10f);

        // It speeds up toward the mode's cap (600), one effect stage after the other, the number following;
        // the camera stays on the first throw.
        int stage = Stage(), shown = 0;
        while (ball.position.x > Glove(0).position.x + 60f)
        {
            Engine.Step(0.02f);
            Assert.InRange(Stage(), stage, stage + 1);
            stage = Stage();
            int now = int.Parse(Scene.Read(Ball.m_txtSpeed));
            Assert.InRange(now, shown - 2, 1502);
            shown = now;
        }
        Assert.Equal(4, stage);
        Assert.Equal(1500, shown);
        Assert.Equal(-600f, ball.velocity.x, 1);
        Assert.InRange(CameraX, -0.5f, 0.5f);

        // The defender acts in time: the ball sticks to its glove, the catch number goes up, it is pushed back.
        Scene.Command("act 0");
        Assert.True(Run(0.3f, () => Ball.GetComponent<HingeJoint2D>().enabled));
        Assert.Same(Glove(0).GetComponent<Rigidbody2D>(), Ball.GetComponent<HingeJoint2D>().connectedBody);
        Assert.Equal("1", Scene.Read(Ball.m_BallCount));
        Run(0.1f);
        Assert.True(Body(0).velocity.x < -100f);

        // Once it shows the stand-up icon, act stands it up and it throws back, the camera following the ball.
        Assert.True(Run(5f, () => Scene.Player(0).m_btnSprite.sprite.name == "ui001"));
        Scene.Command("act 0");
        Assert.True(Run(3f, () => Ball.m_FlyBall));
        Run(0.5f);
        Assert.True(ball.velocity.x > 20f);
        Assert.InRange(CameraX - ball.position.x, -0.5f, 0.5f);
    }

    [Fact]
    public void Hit_breaks_parts_shakes_and_follows_brakes_while_sliding_then_out_and_replay()
    {
        Start(2);
        MoveTo(0, -2000f);
        player p = Scene.Player(0);
        Scene.Command("act 1");

        // Not caught: knocked flying to -x, one to three parts (and maybe the head) break off, the camera shakes and follows.
        Assert.True(Run(20f, () => p.m_btnSprite.sprite.name == "ui003"));
        Assert.NotEqual(0f, GameObject.Find("Main Camera").transform.position.y);
        Assert.Contains("[Sound] hit2", _out.ToString());
        Run(0.2f);
        Assert.True(Body(0).velocity.x < -100f);
        Assert.True(p.m_smog.gameObject.activeSelf);
        Assert.InRange(p.m_bone.Count(b => b.GetComponent<HingeJoint2D>() is HingeJoint2D h && !h.enabled), 1, 4);
        Assert.Equal(5, p.m_iHitCount);
        Assert.InRange(CameraX - Body(0).position.x, -0.5f, 0.5f);

        // Three seconds on it may brake: act while it slides takes 30 off its speed.
        Assert.True(Run(3.5f, () => Field<int>(p, "m_iStat") == 50));
        float before = Body(0).velocity.x;
        Assert.True(before < -30f);
        Scene.Command("act 0");
        Engine.Step(0.02f);
        Assert.InRange(Body(0).velocity.x, before + 29f, before + 31f);

        // Once slowed it is out in this mode: the death effect, the game-over panel naming the loser, the ad.
        Assert.True(Run(5f, () => Field<int>(p, "m_iStat") == -1));
        Assert.NotNull(GameObject.Find("death(Clone)"));
        Assert.Contains("panels: gameover (PLAYER 2 LOSE)", Scene.Show());
        Assert.Contains("[Ad] Advertisement.Show", _out.ToString());

        // Replay reloads level 0 with time running.
        Time.timeScale = 0;
        Scene.Command("replay");
        Engine.Step(0.02f);
        Assert.Equal(1f, Time.timeScale);
        Assert.NotSame(p, Scene.Player(0));
        Assert.EndsWith("panels: ", Scene.Show());
    }

    [Fact]
    public void Computer_catches_or_is_hit_by_the_rules_stands_up_and_throws_back_by_itself()
    {
        // Few catches and no hit yet: it catches (seeded past the one-in-ten hit), stands up and throws back.
        Start(1, 2);
        Scene.Command("act 1");
        Assert.True(Run(10f, () => Scene.Read(Ball.m_BallCount) == "1"));
        Assert.True(Run(10f, () => Ball.m_FlyBall && Ball.m_iAttackIndex == 0));
        Assert.Equal(0, Scene.Player(0).m_iHitCount);

        // Ten catches with no hit yet: it is hit; one part of the left leg breaks, it brakes by itself,
        // stands up once slowed and throws back.
        Start(1);
        GameMode.iCatchBallCount = 10;
        MoveTo(0, -1500f);
        player p = Scene.Player(0);
        Scene.Command("act 1");
        Assert.True(Run(20f, () => p.m_btnSprite.sprite.name == "ui003"));
        Run(0.2f);
        Transform broken = Assert.Single(p.m_bone, b => b.GetComponent<HingeJoint2D>() is HingeJoint2D h && !h.enabled);
        Assert.Contains(broken.name, new[] { "upper_leg_l", "leg_l", "shoes_l" });
        Assert.True(Run(3.5f, () => Field<int>(p, "m_iStat") == 50));
        float before = Body(0).velocity.x;
        Run(0.3f);
        Assert.True(Body(0).velocity.x > before + 30f);
        Assert.True(Run(20f, () => Ball.m_FlyBall && Ball.m_iAttackIndex == 0));
        Assert.Equal(1, p.m_iHitCount);
        Assert.EndsWith("panels: ", Scene.Show());
    }
}
