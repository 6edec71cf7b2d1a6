/*
 * Eleven byte-sized keys numbered 0 to 10, from Act to Name.
 */
using System;

internal enum Keys : byte
{
    Act = 0,
    Catch,
    HitFly,
    Status,
    Index,
    Whois,
    Score,
    PlayerNr,
    Win,
    Lose,
    Name
}
