/// <summary>
/// Game-wide settings: iMode 1 against the computer, 2 two players on one screen, 3 online;
/// myIndex the local player's index online (1 throws first); iCatchBallCount catches this round.
/// </summary>
public static class GameMode
{
	public static int iMode;
	public static int myIndex;
	public static int iCatchBallCount;
}
