internal enum SND
{
    bone=0,
    fly,
    fly2,
    fly3,
    fly4,
    hit,
    hit2,
    click,
    catchball,
    handball,
    throwball,
    throwball2,
    boxcrash,
    btn_click,

    /// <summary>
    /// Explicit values pin each voice group's start; the throw group runs 29 to 40.
    /// </summary>
    v_catch_1=14,
    v_catch_2,
    v_catch_3,
    v_catch_4,
    v_catch_5,
    v_catch_6,
    v_catch_7,
    v_catch_8,
    v_catch_9,
    v_catch_10,
    v_catch_11,

    /// <summary>
    /// Hit voices are 25 to 28; BrokenBone picks one with Random.Range(v_hit_1, v_hit_4 + 1),
    /// upper bound exclusive.
    /// </summary>
    v_hit_1=25,
    v_hit_2,
    v_hit_3,
    v_hit_4,

    v_throw_1=29,
    v_throw_2,
    v_throw_3,
    v_throw_4,
    v_throw_5,
    v_throw_6,
    v_throw_7,
    v_throw_8,
    v_throw_9,
    v_throw_10,
    v_throw_11,
    v_throw_12,
};
