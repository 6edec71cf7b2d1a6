/// <summary>
/// Names the sixteen skeleton parts, numbered 0 to 15, used as indexes into per-part arrays.
/// </summary>
public enum BONE
{
    BODY = 0,
    HEAD,
    UPPER_ARM_L,
    ARM_L,
    UPPER_REG_L,
    REG_L,
    UPPER_ARM_R,
    ARM_R,
    UPPER_REG_R,
    REG_R,
    HAND_L,
    HAND_R,
    SHOES_L,
    SHOES_R,
    NECK,
    HIP,
};
